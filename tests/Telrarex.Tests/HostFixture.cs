using System;
using System.IO;
using System.Threading.Tasks;
using AcadHost;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>One host for the test run: Telrarex is loaded once, as NETLOAD does; each test works in a new drawing.</summary>
    public sealed class HostFixture : IDisposable
    {
        public Host Host { get; }
        public string LoadOutput { get; }
        /// <summary>
        /// A folder of this run's own, so settings never mix with the user's or another run's.
        /// Dispose deletes it.
        /// </summary>
        readonly string _config = Path.Combine(Path.GetTempPath(), "telrarex-config-" + Guid.NewGuid().ToString("N"));
        public HostFixture()
        {
            // the user's settings (the host's main customization file among them) go to a folder of the test run's own
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
            var sw = new StringWriter();
            // Standard input is empty; scripts come in only through RunScript.
            Host = new Host(new StringReader(""), sw);
            Host.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Telrarex.dll"));
            LoadOutput = sw.ToString();
        }
        /// <summary>Runs the script in a new drawing and returns the host's print-out.</summary>
        public string Run(string script)
        {
            Host.NewDrawing();
            // Carriage returns would otherwise stay at the end of each answer.
            return Host.RunScript(script.Replace("\r", ""));
        }
        /// <summary>Runs the script in the same drawing; fails when the host has not come back to the command line within the time.</summary>
        public string RunWithin(string script, int seconds)
        {
            // Run on a pool thread so a host stuck at a prompt fails the test instead of hanging
            // it.
            var run = Task.Run(() => Host.RunScript(script));
            Assert.True(run.Wait(TimeSpan.FromSeconds(seconds)), "the host never came back to the command line");
            return run.Result;
        }
        /// <summary>
        /// The host is terminated before its settings folder is removed.
        /// </summary>
        public void Dispose() { Host.Terminate(); Directory.Delete(_config, true); }
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
