/*
 * Runs the host program as a separate mono process on the example script, outside the shared
 * fixture. It checks the load, command and unload messages and the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Telrarex.Tests
{
    public class HostTests
    {
        /// <summary>The host program on the README's example script: Initialize, the typed commands, Terminate at end of input.</summary>
        [Fact]
        public void TheHostLoadsTelrarexRunsTheScriptAndTerminatesAtTheEndOfInput()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var script = Path.Combine(dir, "..", "..", "..", "..", "..", "examples", "levelmark.scr");
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "AcadHost.exe") + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = dir,
            };
            using (var p = Process.Start(start))
            {
                // Closing standard input gives the end of input at which the host terminates. All
                // output is read before WaitForExit, so the child cannot block on a full pipe; the
                // wait limit is 60000 ms.
                p.StandardInput.Write(File.ReadAllText(script));
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                Assert.Contains("Initialize ran: Telrarex.TelrarexApp", output);
                Assert.Contains("Loaded Telrarex.dll: 42 commands", output);
                Assert.Matches(@"added \w+ MLeader layer=0 class=LevelMarkOnPlan", output);
                Assert.Contains("Overrule is now False", output);
                Assert.EndsWith("Terminate ran: Telrarex.TelrarexApp\n", output);
            }
        }
    }
}
