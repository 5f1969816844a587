using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ZugAPI.Tests
{
    /// <summary>
    /// A real ZugAPI with no harness above the test: its constructor reports that and goes on, and
    /// every variable belongs to harness PID 0.
    /// </summary>
    public class ZugAPITests
    {
        private readonly ZugAPI _api = new ZugAPI();

        private readonly string _name = "Test_" + Guid.NewGuid().ToString("N");

        [Fact]
        public void SetContextVarInsertsThenUpdates()
        {
            _api.SetContextVar(_name, "it's");
            Assert.Equal("it's", _api.GetContextVar(_name));
            _api.SetContextVar(_name, "2");
            Assert.Equal("2", _api.GetContextVar(_name));
        }

        [Fact]
        public void AlterContextVarChangesOnlyExistingNames()
        {
            // A missing name stays missing, and GetContextVar gives null for it.
            _api.AlterContextVar(_name, "1");
            Assert.Null(_api.GetContextVar(_name));
            _api.SetContextVar(_name, "1");
            _api.AlterContextVar(_name, "2");
            Assert.Equal("2", _api.GetContextVar(_name));
        }

        [Fact]
        public void LogSendsOneCleanedLineToTheHarness()
        {
            var listener = new TcpListener(IPAddress.Loopback, 8245);
            listener.Start();
            try
            {
                _api.Log("info", "a" + Environment.NewLine + "b<br>c \"d\"");
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new StreamReader(client.GetStream()))
                {
                    // With no harness the constructor stops before it caches this process's PID
                    // and name, so only the form of the prefix is known here.
                    Assert.Matches(@"^info, \[\d+:.*\]: Message : a bc \\""d\\""$", reader.ReadLine());
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void LogErrorWithoutHarnessThrowsAndRecordsNothing()
        {
            Assert.ThrowsAny<Exception>(() => _api.Log("Error", _name));
            Assert.Null(_api.GetContextVar("ErrorMessage_0"));
        }

        [Fact]
        public void RegistrationHooksOnlyPrintALine()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                ZugAPI.addExtraRegistrationLogic("key");
                ZugAPI.removeExtraRegistrationLogic("key");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Registration is occuring ...\nkey", output.ToString());
            Assert.Contains("Unregistration is occuring ...", output.ToString());
        }
    }
}
