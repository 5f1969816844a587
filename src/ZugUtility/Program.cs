/*
 * Command-line front end for the ZugAPI class. It prints usage when given no arguments or a help
 * switch; otherwise it creates a ZugAPI object and dispatches on the first argument, matched
 * case-insensitively, to AlterContextVar, GetContextVar or Log. ProgramOptions serves only to
 * detect help, while the operations read the raw argument array.
 */
using System;
using System.Text;

using ZugAPI;

namespace ZugUtility
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                var po = new Program();
                // Parse program arguments into the ProgramOptions object
                ProgramOptions progOpts = null;

                //checking the program arguments being passed
                if (args != null && args.Length > 0)
                {
                    // Parse stores every argument as a lowercased key, so a help switch anywhere,
                    // as in "getcontextvar -h", prints usage instead of running the operation.
                    progOpts = ProgramOptions.Parse(args);

                    if (progOpts.IsHelpRequested())
                    {
                        po.PrintUsage();
                        return;
                    }
                }
                else
                {
                    po.PrintUsage();
                    return;
                }

                //calling ZugAPI methods depending upon the arguments being passed
                var oZugApi = new ZugAPI.ZugAPI();
                // The operation name is checked only after the ZugAPI constructor has done its
                // database and process setup, so even an unknown operation creates the database
                // first.
                switch (args[0].ToLower())
                {
                    case "altercontextvar":
                        // AlterContextVar only updates an existing row, so a name that was never
                        // set stays unset with no message; no operation here creates a new
                        // variable.
                        if (args.Length == 3 && !String.IsNullOrEmpty(args[1]) && !String.IsNullOrEmpty(args[2]))
                        {
                            oZugApi.AlterContextVar(args[1], args[2]);
                        }
                        else
                        {
                            po.PrintUsage();
                        }
                        break;
                    case "getcontextvar":
                        if (args.Length == 2 && !String.IsNullOrEmpty(args[1]))
                        {
                            // GetContextVar returns null for an unknown name, which prints as an
                            // empty line.
                            Console.WriteLine(oZugApi.GetContextVar(args[1]));
                        }
                        else
                        {
                            po.PrintUsage();
                        }
                        break;
                    case "log":
                        // Any level string is passed on, but only "error" and "fatal" also add to
                        // the error-message variable. If no listener accepts the TCP connection,
                        // the catch below prints the exception.
                        if (args.Length == 3 && !String.IsNullOrEmpty(args[1]) && !String.IsNullOrEmpty(args[2]))
                        {
                            oZugApi.Log(args[1], args[2]);
                        }
                        else
                        {
                            po.PrintUsage();
                        }
                        break;
                    default:
                        po.PrintUsage();
                        break;
                }
            }
            catch (Exception e)
            {
                // Main then returns normally, so the exit code does not signal the failure.
                Console.WriteLine(e.ToString());
            }
        }

        private void PrintUsage()
        {
            var helpText = new StringBuilder();
            helpText.Append("\n\t\t---ZugUtility.Exe---\n");

            helpText.Append("\n\nProgram Options --");
            helpText.Append("\n\n\t Operation supported by ZugUtility.exe: ");
            helpText.Append("\n\t\t AlterContextVar: Alter the context variable value.");
            helpText.Append("\n\t\t GetContextVar: Get context variable value.");
            helpText.Append("\n\t\t Log: Logs the primitive Log message with the Harness Log..");

            helpText.Append("\n\n\t Syntax for AlterContextVar operation: ");
            helpText.Append("\n\t\t ZugUtility.Exe altercontextvar name value");
            helpText.Append("\n\n\t\t altercontextvar: Alter Context variable value.");
            helpText.Append("\n\t\t name: Context variable name to be Alter.");
            helpText.Append("\n\t\t value: context variable value.");

            helpText.Append("\n\n\t Syntax for GetContextVar operation: ");
            helpText.Append("\n\t\t ZugUtility.Exe getcontextvar name");
            helpText.Append("\n\n\t\t getcontextvar: Get Context Variable value.");
            helpText.Append("\n\t\t name:Context variable name.");

            helpText.Append("\n\n\t Syntax for Log operation: ");
            helpText.Append("\n\t\t ZugUtility.Exe log loglevel message");
            helpText.Append("\n\n\t\t log: Keyword used to log the primitives log with the Harness Log.");
            helpText.Append("\n\t\t loglevel: loglevel is a string and can accept “fatal”, “error”, “debug”, “info”.");
            helpText.Append("\n\t\t message: string to log.");
            helpText.Append("\n\n");

            Console.WriteLine(helpText.ToString());
        }

    }
}
