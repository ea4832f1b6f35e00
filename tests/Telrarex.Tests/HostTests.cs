using System.IO;
using Xunit;

namespace Telrarex.Tests
{
    [Collection("host")]
    public class HostTests
    {
        readonly HostFixture _f;
        public HostTests(HostFixture f) { _f = f; }

        [Fact]
        public void LoadRunsInitializeAndRegistersTheCommands()
        {
            Assert.Contains("Initialize ran: Telrarex.TelrarexApp", _f.LoadOutput);
            Assert.Contains("Loaded Telrarex.dll: 42 commands", _f.LoadOutput);
        }

        [Fact]
        public void ToggleOverruleDrawsThePlainObjectThenTheSpdsEntityAgain()
        {
            var output = _f.Run("sibLevelMarkOnPlan\n10,10\nsibToggleOverrule\nsibToggleOverrule\n");
            Assert.Contains("class=LevelMarkOnPlan", output);
            var parts = output.Split(new[] { "Command: sibToggleOverrule" }, System.StringSplitOptions.None);
            Assert.Contains("Overrule is now False", parts[1]);
            Assert.DoesNotContain("line ", parts[1]);
            Assert.Contains("Overrule is now True", parts[2]);
            Assert.Contains("line ", parts[2]);
        }
    }
}
