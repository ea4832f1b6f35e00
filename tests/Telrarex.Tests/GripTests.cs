/*
 * Places node marks at two different points, each in a new drawing, and checks that the grips
 * GRIPS prints follow each placement.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>Grips asked through the registered grip overrule come from the wrapper and where the entity was placed.</summary>
    [Collection("host")]
    public class GripTests
    {
        readonly HostFixture _f;
        public GripTests(HostFixture f) { _f = f; }

        /// <summary>
        /// Turns each printed grip line into its point and grip class, e.g. "5.000,5.000
        /// TelrarexGripData".
        /// </summary>
        static string[] Grips(string output) => Regex.Matches(output, @"grip \d+: (\S+) \((\w+)\)").Cast<Match>().Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToArray();

        [Fact]
        public void NodeMarkGripsFollowItsPosition()
        {
            var a = Grips(_f.Run("sibNodeMark\n5,5\n*cancel*\nGRIPS\nL\n"));
            var b = Grips(_f.Run("sibNodeMark\n25,15\n*cancel*\nGRIPS\nL\n"));
            Assert.NotEmpty(a);
            Assert.Contains("5.000,5.000 TelrarexGripData", a);
            Assert.Contains("25.000,15.000 TelrarexGripData", b);
        }
    }
}
