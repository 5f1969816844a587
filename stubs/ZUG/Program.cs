// Stand-in for the ZUG test harness, a host program that is not here. It is a process named ZUG
// that sets the context variables given to it for its own run, prints each line sent to its log
// listener on 127.0.0.1:8245, and runs the command after "--" as its child:
//
//     ZUG [NAME=VALUE ...] -- COMMAND [ARGUMENT ...]
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ZUG
{
    class Program
    {
        static int Main(string[] args)
        {
            int split = Array.IndexOf(args, "--");
            if (split < 0 || split == args.Length - 1)
            {
                Console.Error.WriteLine("Usage: ZUG [NAME=VALUE ...] -- COMMAND [ARGUMENT ...]");
                return 2;
            }
            SetContextVars(args[..split]);

            var listener = new TcpListener(IPAddress.Loopback, 8245);
            listener.Start();
            var child = new ProcessStartInfo(args[split + 1], args[(split + 2)..]);
            using (Process process = Process.Start(child))
            {
                // Lines the child sent before it ended still wait in the listener's queue, so the
                // queue is emptied after the child has exited too.
                bool exited = false;
                while (!exited || listener.Pending())
                {
                    if (listener.Pending())
                    {
                        PrintLines(listener.AcceptTcpClient());
                    }
                    else
                    {
                        exited = process.WaitForExit(50);
                    }
                }
                listener.Stop();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Replaces this run's rows, keyed by this process's PID as ZugAPI keys them by its harness.
        /// </summary>
        private static void SetContextVars(string[] assignments)
        {
            string dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZUG Logs");
            Directory.CreateDirectory(dbPath);
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + Path.Combine(dbPath, "sqlite.db3")))
            {
                conn.Open();
                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    using (SQLiteCommand command = conn.CreateCommand())
                    {
                        command.CommandText = "CREATE TABLE If Not Exists ContextVariable ( [ProcessId] TEXT, [Name] TEXT, [Value] TEXT, PRIMARY KEY ([ProcessId],[Name]))";
                        command.ExecuteNonQuery();
                        command.CommandText = "Delete From ContextVariable Where ProcessId=@pid";
                        command.Parameters.AddWithValue("@pid", Environment.ProcessId.ToString());
                        command.ExecuteNonQuery();
                        command.CommandText = "Insert Into ContextVariable (ProcessId, Name, Value) values (@pid, @name, @value)";
                        SQLiteParameter name = command.Parameters.AddWithValue("@name", null);
                        SQLiteParameter value = command.Parameters.AddWithValue("@value", null);
                        foreach (string assignment in assignments)
                        {
                            int equals = assignment.IndexOf('=');
                            name.Value = assignment.Substring(0, equals);
                            value.Value = assignment.Substring(equals + 1);
                            command.ExecuteNonQuery();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        private static void PrintLines(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                }
            }
        }
    }
}
