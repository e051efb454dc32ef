/*
 * Tests getParameters directly against a small table and runs the built program with bad arguments
 * to see what it writes and where. Run is also the way GatewayTests starts the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SecurePayment.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Rows are name, flag ("m" mandatory, "o" optional), default and help text, the shape
        /// getParameters reads.
        /// </summary>
        static string[,] table = new string[,]
        {
        { "path", "o", ".\\", "path" },
        { "card", "m", "", "Satin ID" },
        { "amount", "m", "0", "in cents" }
        };

        /// <summary>
        /// Runs the built program in dir, as its caller does, and returns the output file.
        /// </summary>
        public static String Run(String dir, String output, params String[] args)
        {
            // The working folder is dir, so the program's relative default paths put its files
            // there.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SecurePayment.dll"));
            foreach (String arg in args) start.ArgumentList.Add(arg);
            using (Process process = Process.Start(start)) process.WaitForExit();
            // Throws if the program wrote no file of that name, which fails the test.
            return File.ReadAllText(Path.Combine(dir, output));
        }

        [Fact]
        public void GetParametersKeepsDefaultsAndReportsBadOnes()
        {
            // Only the first '=' splits a name from its value, so "card=4444=1" gives card the
            // value "4444=1"; path was not given and keeps its default.
            Dictionary<String, String> c = Library.G.getParameters(new[] { "card=4444=1", "amount=100" }, table);
            Assert.Equal(".\\", c["path"]);
            Assert.Equal("4444=1", c["card"]);
            Assert.False(c.ContainsKey("error"));

            // The error names the missing parameter with its help text, and the default "0" is
            // still stored for amount.
            c = Library.G.getParameters(new[] { "card=1" }, table);
            Assert.Equal("Missing parameter amount (in cents)", c["error"]);
            Assert.Equal("0", c["amount"]);

            // An unknown name or an argument with no '=' gives "Invalid parameter " followed by
            // the whole argument.
            Assert.Contains("colour", Library.G.getParameters(new[] { "card=1", "amount=1", "colour=red" }, table)["error"]);
            Assert.Contains("card", Library.G.getParameters(new[] { "card", "amount=1" }, table)["error"]);
        }

        [Fact]
        public void MissingParameterIsReportedInOutputAndLog()
        {
            String dir = Directory.CreateTempSubdirectory().FullName;
            String output = Run(dir, "sp-response.txt", "ref=R1", "merchant=ABC0001");
            Assert.Equal("ErrorID=3\nMessage=Missing parameter card (Satin ID)\n", output);
            Assert.Contains("Missing parameter card (Satin ID)", File.ReadAllText(Path.Combine(dir, "securepay.txt")));
        }

        [Fact]
        public void OutputAndPathNameWhereResultsGo()
        {
            String dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            // The log folder "logs" is relative to dir, while the output file is read from dir
            // itself.
            Assert.StartsWith("ErrorID=3", Run(dir, "result.txt", "output=result.txt", "path=logs"));
            // G turns '\' into the platform separator and Path.Combine accepts the trailing one,
            // so both runs write to logs/securepay.txt.
            Assert.StartsWith("ErrorID=3", Run(dir, "result.txt", "output=result.txt", "path=logs\\"));
            // One log line per run.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(dir, "logs", "securepay.txt")).Length);
            Assert.False(File.Exists(Path.Combine(dir, "sp-response.txt")));
        }
    }
}
