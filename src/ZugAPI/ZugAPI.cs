/*
 * Stores named string values in a SQLite file under the user's application data folder, forwards
 * log lines to a TCP listener on the local machine, and exposes both to COM clients through
 * IZugAPI. The constructor must run first. It creates the folder and table, then walks up the
 * parent process chain to the nearest process named ZUG and records that PID, and the PID of the
 * chain member just below it, in static fields. GetContextVar, SetContextVar and AlterContextVar
 * each open their own connection and key every row by the harness PID, so processes under the same
 * harness share one set of values. Log sends one line per call; for error or fatal levels it also
 * appends the text to a context variable named after the child PID.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Net.Sockets;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Management;

namespace ZugAPI
{
    /// <summary>
    /// Late-bound clients reach these four members through IDispatch, and the fixed GUID keeps the
    /// interface identity the same each time the assembly is registered.
    /// </summary>
    [GuidAttribute("5CDE8D79-9F9E-4d3d-8564-EF16AA4A667B"),InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IZugAPI
    {
        string GetContextVar(string name);

        void AlterContextVar(string name, string value);

        void SetContextVar(string name, string value);

        void Log(string loglevel, string message);
    }

    /// <summary>
    /// ClassInterfaceType.None means no class interface is generated, so COM clients that create
    /// the object through this ProgId see only the IZugAPI members.
    /// </summary>
    [ProgId("Bramevan.ZugAPI")]
    [GuidAttribute("3B28CBEE-62DE-4d58-B913-16B80A299C15")]
    [ComVisible(true)]
    [ClassInterfaceAttribute
    (ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IZugAPI))]
    public class ZugAPI : IZugAPI
    {
        // Database Name
        private static string _dbName = "sqlite.db3";

        // Table Name
        private static string _tableName = "ContextVariable";

        // Default Database Path	
        private static string _dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZUG Logs");

        /// <summary>
        /// PID of the nearest ancestor named ZUG, used as the ProcessId key of every row read or
        /// written. It is static, so all instances share it, and it stays 0 if the lookup has never
        /// succeeded in this process.
        /// </summary>
        private static int _harnessPId = 0;

        /// <summary>
        /// PID of the process on the ancestor chain directly below the ZUG process. It is 0 when
        /// this process is itself named ZUG, and Log uses it to name the error-message variable.
        /// </summary>
        private static int _harnessChildPId = 0;

        /// <summary>
        /// The name here and the PID on the next field are filled in by the constructor and written
        /// into every Log line as "[pid:name]".
        /// </summary>
        private static string currentPName = string.Empty;

        private static int currentPId = 0;

        /// <summary>
        /// Every setup step wraps its failure and throws to the outer catch, which only shows a
        /// message box. Construction therefore succeeds even when setup fails, and later calls run
        /// with whatever the static fields already hold.
        /// </summary>
        public ZugAPI()
        {
            using (SQLiteConnection conn = new SQLiteConnection())
            {
                try
                {
                    //Create the Database directory if not Exists.
                    try
                    {
                        // The folder must exist before Open, because SQLite creates a missing
                        // database file but not its missing parent directories.
                        if (!Directory.Exists(_dbPath))
                        {
                            Directory.CreateDirectory(_dbPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Create Directory Failed for " + _dbPath, ex);
                    }
                    //Open the Database
                    try
                    {
                        // Every method builds this same connection string, so all of them share
                        // one database file; Open creates the file on first use.
                        conn.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
                        conn.Open();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("SQLIte.ConnectionOpen failed... ", ex);
                    }
                    //Create Table if not Exists.
                    try
                    {
                        using (SQLiteTransaction transaction = conn.BeginTransaction())
                        {
                            using (SQLiteCommand command = conn.CreateCommand())
                            {
                                // The composite primary key allows one row per name for each
                                // harness PID, which is why SetContextVar checks for an existing
                                // row before inserting. IF NOT EXISTS lets the constructor run
                                // repeatedly without error.
                                command.CommandText = "CREATE TABLE If Not Exists " + " " + _tableName + " " + " ( [ProcessId] TEXT, [Name] TEXT, [Value] TEXT, PRIMARY KEY ([ProcessId],[Name]))";
                                command.ExecuteNonQuery();
                            }
                            transaction.Commit();
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Create Table transaction Failed... ", ex);
                    }
                    try
                    {
                        // This must complete before any context-variable call, since those key
                        // their rows by _harnessPId. A failure here goes to the outer catch and
                        // skips the process-name lookup below.
                        SetHarnessAndChildPId();
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }

                    try
                    {
                        currentPName = Process.GetCurrentProcess().ProcessName;
                        currentPId = Process.GetCurrentProcess().Id;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Get Current Process Failed... ", ex);
                    }

                }
                catch (Exception exception)
                {
                    // The exception is shown but not rethrown, so a COM client still receives an
                    // object.
                    System.Windows.MessageBox.Show(exception.ToString(), "Zug API Initialisation Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        //For making a string value readble for DB
        public static string Quotedstring(string src)
        {
            // Wraps the text in single quotes and doubles each embedded quote, so it's becomes
            // 'it''s' as SQL expects. A null src throws NullReferenceException, so a null name or
            // value fails in the methods that use this.
            return "'" + src.Replace("'", "''") + "'";
        }

        public void SetContextVar(string name, string value)
        {
            using (SQLiteConnection conn = new SQLiteConnection())
            {
                try
                {
                    // A non-null lookup result means a row already exists, so the update path runs
                    // and the method returns before opening its own connection. Otherwise a new
                    // row is inserted, which cannot collide with the primary key.
                    if (GetContextVar(name) != null)
                    {
                        AlterContextVar(name, value);
                        return;
                    }

                    //Open the Database           
                    conn.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
                    conn.Open();
                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {
                        int pid = _harnessPId;
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // The PID is stored as quoted text to match the TEXT column, and every
                            // lookup compares against the same quoted form.
                            command.CommandText = "Insert Into " + " " + _tableName + " " + " (ProcessId, Name, Value) values (" + Quotedstring(pid.ToString()) + ", " + Quotedstring(name) + ", " + Quotedstring(value) + ")";
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                catch (Exception exception)
                {
                    throw exception;
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        public string GetContextVar(string name)
        {
            using (SQLiteConnection conn = new SQLiteConnection())
            {
                try
                {  //Open the Database
                    conn.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
                    conn.Open();

                    int pid = _harnessPId;
                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        command.CommandText = "Select value From " + _tableName + " Where ProcessId=" + Quotedstring(pid.ToString()) + " And Name=" + Quotedstring(name);
                        // ExecuteScalar returns the first column of the first row, or null when
                        // nothing matches; callers treat null as "not set". No transaction is
                        // opened because this only reads.
                        return (string)command.ExecuteScalar();
                    }
                }
                catch (Exception exception)
                {
                    // The error is shown in a message box before being rethrown, so an interactive
                    // user sees it even if the caller handles the exception.
                    System.Windows.MessageBox.Show(exception.ToString(), "ZugAPI.GetContextVar error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    throw exception;
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        public void AlterContextVar(string name, string value)
        {
            using (SQLiteConnection conn = new SQLiteConnection())
            {
                try
                {
                    //Open the Database         
                    conn.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
                    conn.Open();

                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {
                        int pid = _harnessPId;
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // When no row matches the name and harness PID, the UPDATE changes
                            // zero rows and returns without error, so a value that was never set
                            // stays unset.
                            command.CommandText = "Update " + _tableName + " " + " Set Value=" + Quotedstring(value) + " Where ProcessId=" + Quotedstring(pid.ToString()) + " And Name=" + Quotedstring(name);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                catch (Exception exception)
                {
                    throw exception;
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        private void DeleteAll(int processId)
        {
            using (SQLiteConnection conn = new SQLiteConnection())
            {
                try
                {
                    conn.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
                    conn.Open(); //Open the Database
                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {
                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // Removes every variable stored under the given process id. The
                            // integer is written between quotes so that it matches the TEXT values
                            // that pid.ToString() produced on insert.
                            command.CommandText = "Delete From " + _tableName + " Where ProcessId='" + processId + "'";
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                catch (Exception exception)
                {
                    throw exception;
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        private void Delete(string name)
        {
            using (SQLiteConnection conn = new SQLiteConnection())
            {
                try
                {
                    //Open the Database
                    conn.ConnectionString = "Data Source=" + Path.Combine(_dbPath, _dbName);
                    conn.Open();

                    using (SQLiteTransaction transaction = conn.BeginTransaction())
                    {
                        int pid = _harnessPId;

                        using (SQLiteCommand command = conn.CreateCommand())
                        {
                            // Removes one variable of the current harness. The name is passed as
                            // the @name parameter, so no quote doubling is needed here.
                            command.CommandText = "Delete From " + _tableName + " Where ProcessId='" + pid + "' And Name=@name";
                            command.Parameters.AddWithValue("@name", name);
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                catch (Exception exception)
                {
                    throw exception;
                }
                finally
                {
                    conn.Close();
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Walks up the parent chain from this process until a process named "ZUG"
        /// (case-insensitive) is found. If none exists the walk ends when a parent lookup throws,
        /// for example at a PID that has exited, or at a process that is its own parent.
        /// </summary>
        private void SetHarnessAndChildPId()
        {
            string parentName = "ZUG";
            try
            {
                // This local currentPId hides the static field of the same name, so the walk never
                // changes the PID that Log prints.
                int currentPId = Process.GetCurrentProcess().Id;
                // cpid stays 0 when the starting process already matches, so that case records 0
                // as the child PID.
                int cpid = 0;
                Process pr = Process.GetCurrentProcess();
                bool found = false;

                do
                {
                    if (String.Compare(pr.ProcessName, parentName, true) == 0)
                    {
                        found = true;
                        Console.WriteLine("Process with Name " + parentName + " found");
                        break;
                    }
                    else
                    {
                        // Example: this process 300 has parent 200, whose parent 100 is named ZUG.
                        // The first pass sets cpid=300 and moves to 200, the second sets cpid=200
                        // and moves to 100, and then the name matches, leaving
                        // _harnessChildPId=200 and _harnessPId=100.
                        cpid = currentPId;
                        currentPId = GetParentPId(currentPId);
                        if (currentPId == cpid)
                        {
                            throw new Exception("Process " + cpid + " is its own parent");
                        }
                        pr = Process.GetProcessById(currentPId);
                    }
                } while (!found);
                _harnessChildPId = cpid;
                _harnessPId = currentPId;
            }
            catch (Exception ex)
            {
                // The fields are assigned only after the loop ends, so a failure anywhere in the
                // walk leaves both of them unchanged.
                throw new Exception("Could not set Pid for " + parentName, ex);
            }
        }

        private int GetParentPId(int processId)
        {
            try
            {
                // Loads the WMI Win32_Process instance whose Handle key equals the PID and reads
                // its ParentProcessId. Get() throws a ManagementException when no such process
                // exists.
                using (var mo = new ManagementObject("win32_process.handle='" + processId.ToString() + "'"))
                {
                    mo.Get();
                    return Convert.ToInt32(mo["ParentProcessId"]);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private int CurrentPId
        {
            get
            {
                return currentPId;
            }
        }

        private string CurrentPName
        {
            get
            {
                return currentPName;
            }
        }



        /// <summary>
        /// Registration calls this with the registry key being written, and it only prints that
        /// key.
        /// </summary>
        [ComRegisterFunction]
        public static void addExtraRegistrationLogic(string registrationLogic)
        {
            Console.WriteLine("Invoked by the system since Registration is occuring ...\n{0}", registrationLogic);
        }

        /// <summary>
        /// Unregistration calls this, and it only prints a line.
        /// </summary>
        [ComUnregisterFunction]
        public static void removeExtraRegistrationLogic(String registrationLogic)
        {
            Console.WriteLine("Invoked by the system since Unregistration is occuring ...");
        }


        //***********Logging*************************//

        public void Log(string loglevel, string message)
        {
            // This is needed, otherwise the message would be truncated at '\r\n'
            message = message.Replace(System.Environment.NewLine, " ");

            string[] stringSeparators = new string[] { "<br>" };
            // Splitting on "<br>" and joining the pieces again removes every marker, so "a<br>b"
            // becomes "ab".
            var results = message.Split(stringSeparators, StringSplitOptions.None);
            message = string.Concat(results);

            // Only the error and fatal levels, compared case-insensitively, are also recorded in
            // the context store.
            if (string.Compare(loglevel, "error", true) == 0 || string.Compare(loglevel, "fatal", true) == 0)
            {
                int pid = _harnessChildPId;
                // GetProcessById throws when no process with that PID is running, which stops Log
                // before anything is stored or sent.
                string pName = Process.GetProcessById(pid).ProcessName;
                // On first use GetContextVar returns null, which concatenates as empty, so the
                // stored value begins with a space, e.g. " disk full". Later errors append further
                // space-separated text.
                SetContextVar("ErrorMessage_" + pid, GetContextVar("ErrorMessage_" + pid) + " " + message);
            }

            NetworkStream theStream = null;
            TcpClient sock = null;

            try
            {
                sock = new TcpClient();
                // If the local listener on port 8245 refuses, the client is closed and the
                // exception rethrown. Any error-variable update above has already happened even
                // though the line is never sent.
                sock.Connect("127.0.0.1", 8245);
                theStream = sock.GetStream();
            }
            catch (SocketException socketException)
            {
                Console.WriteLine("Unable to connect to socket : " + socketException.ToString());
                sock.Close();
                throw socketException;
            }

            StreamWriter writer = new StreamWriter(theStream);
            writer.AutoFlush = true;

            try
            {
                // Lines look like "error, [1234:myproc]: Message : text", with each double quote
                // in the text escaped as \".
                string str = loglevel + ", [" + currentPId + ":" + currentPName + "]: Message : " + message.Replace("\"", "\\\"");
                Encoding.ASCII.GetBytes(str);
                if (sock.Connected)
                {
                    // WriteLine adds the newline that ends one record. Closing a writer or stream
                    // that is already closed has no further effect, so the repeated Close calls
                    // below add nothing.
                    writer.WriteLine(str);

                    writer.Flush();
                    writer.Close();
                    theStream.Close();
                }
                if (writer != null)
                {
                    writer.Close();
                }
                if (theStream != null)
                {
                    theStream.Close();
                }
                sock.Close();
            }
            catch (Exception e)
            {
                // Write failures are printed and swallowed, unlike connection failures, so the
                // caller sees no error once the connection has succeeded.
                Console.WriteLine(e.ToString());
                if (writer != null)
                {
                    writer.Close();
                }
                if (theStream != null)
                {
                    theStream.Close();
                }
            }
            finally
            {
                if (writer != null)
                {
                    writer.Close();
                }
                if (theStream != null)
                {
                    theStream.Close();
                }
                sock.Close();
            }
        }
    }
}
