using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ZugAPI.Tests
{
    /// <summary>
    /// ZugUtility run as a user runs it: by mono, and for its commands under the ZUG stand-in.
    /// </summary>
    public class ZugUtilityTests
    {
        private static readonly string Utility = Path.Combine(Path.GetDirectoryName(typeof(ZugUtilityTests).Assembly.Location), "ZugUtility.exe");

        /// <summary>
        /// Single throws unless exactly one "ZUG" metadata attribute is present.
        /// </summary>
        private static readonly string Zug = typeof(ZugUtilityTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ZUG").Value;

        private static string[] Run(string fileName, params string[] args)
        {
            // Each argument is wrapped in double quotes, so "hello there" reaches the child as one
            // argument.
            var start = new ProcessStartInfo(fileName, string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a child that fills the pipe cannot
                // block while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split('\n');
            }
        }

        [Theory]
        [InlineData()]
        [InlineData("getcontextvar", "-H")]
        [InlineData("frobnicate")]
        [InlineData("getcontextvar")]
        [InlineData("altercontextvar", "a", "b", "c")]
        public void PrintsUsage(params string[] args)
        {
            Assert.Contains("\t\t---ZugUtility.Exe---", Run("mono", new[] { Utility }.Concat(args).ToArray()));
        }

        [Fact]
        public void GetContextVarPrintsTheHarnessValue()
        {
            Assert.Contains("42", Run(Zug, "Build=42", "--", "mono", Utility, "getcontextvar", "Build"));
        }

        [Fact]
        public void AlterContextVarChangesTheHarnessValue()
        {
            // Both calls share one sh child, so the get sees the value the alter just stored.
            Assert.Contains("43", Run(Zug, "Build=42", "--", "sh", "-c", "mono '" + Utility + "' altercontextvar Build 43; mono '" + Utility + "' getcontextvar Build"));
        }

        [Fact]
        public void LogReachesTheHarness()
        {
            string[] output = Run(Zug, "--", "mono", Utility, "log", "info", "hello there");
            // The bracket holds the logging process's PID and its name, ZugUtility.
            Assert.Contains(output, line => Regex.IsMatch(line, @"^info, \[\d+:ZugUtility\]: Message : hello there$"));
        }

        [Fact]
        public void LogErrorAppendsToTheHarnessChildsErrorMessage()
        {
            // sh is the harness's direct child, so the message goes to ErrorMessage_$$.
            string[] output = Run(Zug, "--", "sh", "-c", "mono '" + Utility + "' log error broke; mono '" + Utility + "' log fatal again; mono '" + Utility + "' getcontextvar ErrorMessage_$$");
            // Each message is appended after a space, so "broke" and then "again" leave " broke
            // again".
            Assert.Contains(" broke again", output);
        }
    }
}
