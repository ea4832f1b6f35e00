/*
 * Types each leader command's points and options into a new drawing and checks the primitives the
 * new entities print. Count checks how many entities of a class were made. Arrow, shelf and text
 * sizes follow the annotation scale, so the 1:100 test expects every offset a hundred times
 * larger.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>The leader commands on typed input; the print-out is what each new entity draws through the overrules.</summary>
    [Collection("host")]
    public class LeaderTests
    {
        readonly HostFixture _f;
        public LeaderTests(HostFixture f) { _f = f; }

        /// <summary>
        /// Counts literal occurrences; Regex.Escape keeps the quotes and dots in the text from
        /// acting as pattern characters.
        /// </summary>
        static int Count(string output, string what) => Regex.Matches(output, Regex.Escape(what)).Count;

        [Fact]
        public void ChainLeaderPutsAnArrowOnEachPointLeftAfterUndoAndItsShelfOnTheirLine()
        {
            // U takes back the point 20,5, which is replaced by 20,0, so no primitive may mention
            // 20,5. The shelf point 30,10 ends on the arrows' line at y=0.
            var o = _f.Run("sibChainLeader\n0,0\n10,0\n20,5\nU\n20,0\n\n30,10\n");
            Assert.Contains("class=ChainLeader", o);
            Assert.Contains("polygon 10.000,0.000 13.000,-0.500 13.000,0.500 filled", o);
            Assert.Contains("polygon 20.000,0.000 23.000,-0.500 23.000,0.500 filled", o);
            Assert.DoesNotContain("20.000,5.000", o);
            Assert.Contains("line 0.000,0.000 30.000,0.000", o);
            Assert.Contains("text \"1\" at 31.500,0.900", o);
        }

        [Fact]
        public void ChainLeaderAtAnnotationScale1To100Draws100TimesLarger()
        {
            var o = _f.Run("SETVAR\nCANNOSCALE\n1:100\nsibChainLeader\n0,0\n1000,0\n\n2000,1000\n");
            Assert.Contains("polygon 1000.000,0.000 1300.000,-50.000 1300.000,50.000 filled", o);   // 1:1: 10,0 13,-0.5 13,0.5
            Assert.Contains("text \"1\" at 2150.000,90.000 h=350.000", o);                          // 1:1: 21.5,0.9 h=3.5
        }

        [Fact]
        public void CrestedLeaderWithVerticalCrestRunsItsLeadersAt45DegreesToTheCrest()
        {
            // The empty first answer, then CRestAngle V, sets a vertical crest. Each leader starts
            // 3 from its point at 45°, which is 3 / √2 ≈ 2.121 in both x and y.
            var o = _f.Run("sibCrestedLeader\n\nCRestAngle\nV\n0,0\n10,0\n\n20,10\n");
            Assert.Contains("class=CrestedLeader", o);
            Assert.Contains("line 2.121,2.121 20.000,20.000", o);
            Assert.Contains("line 12.121,2.121 20.000,10.000", o);
            Assert.Contains("line 20.000,10.000 20.000,20.000", o);
            Assert.Contains("text \"1\" at 21.500,20.900", o);
        }

        [Fact]
        public void NodalLeaderMakesTwoNodesWithNameSheetAndAddressAndStopsOnEsc()
        {
            // After the first node's name, sheet and address, a second node is placed from its own
            // points. *cancel* then ends the command with two leaders made.
            var o = _f.Run("sibNodalLeader\n10,10\n15,13\nNodename\nA\nSheetnumber\n5\nnOdeaddress\nX-1\n30,20\n"
                + "50,10\n55,10\n40,0\n60,60\n*cancel*\n");
            Assert.Equal(2, Count(o, "class=NodalLeader"));
            Assert.Contains("arc 12.000,10.000 r=3.000 from 12.000,13.000 to 12.000,7.000", o);
            Assert.Contains("line 14.161,12.081 30.000,20.000", o);
            Assert.Contains("text \"(5)\" at 34.950,20.900", o);
            Assert.Contains("text \"X-1\" at 31.500,16.600", o);
            Assert.Contains("line 40.000,0.000 28.300,0.000", o);
        }

        [Fact]
        public void NodalSecantLeaderMakesTwoSecantsWithStrokesAtBothPointsAndTheShelfOnTheSideTyped()
        {
            // A filled stroke 1 wide and 10 long lies over each point of each secant, and the
            // shelves go the side typed.
            var o = _f.Run("sibNodalSecantLeader\n0,0\n0,20\nNodename\nB\n10,25\n40,0\n40,20\n30,30\n\n");
            Assert.Equal(2, Count(o, "class=NodalSecantLeader"));
            Assert.Contains("polygon -0.500,7.000 0.500,7.000 0.500,-3.000 -0.500,-3.000 filled", o);
            Assert.Contains("polygon -0.500,23.000 0.500,23.000 0.500,13.000 -0.500,13.000 filled", o);
            Assert.Contains("line 0.000,25.000 5.450,25.000", o);
            Assert.Contains("line 40.000,25.000 40.000,30.000", o);
            Assert.Contains("line 40.000,30.000 34.550,30.000", o);
            Assert.Equal(2, Count(o, "text \"B\""));
        }

        [Fact]
        public void StageLeaderTakesItsTextFromTheInPlaceEdit()
        {
            var o = _f.Run("sibStageLeader\n0,0\n10,10\nStage 2\n");
            Assert.Contains("class=StageLeader", o);
            Assert.Contains("text \"Stage 2\" at 11.500,10.900 h=3.500", o);
            Assert.Contains("line 2.121,2.121 10.000,10.000", o);
            Assert.Contains("line 10.000,10.000 30.150,10.000", o);
        }

        [Fact]
        public void PositionalLeaderMakesTwoLeadersWithTheShelfAwayFromTheLeaderAndStopsOnEsc()
        {
            // The first leader runs right to 10,10, so its 5.45-long shelf goes right to 15.45.
            // The second comes leftward from 20,0, so its shelf goes left to 4.55.
            var o = _f.Run("sibPositionalLeader\n0,0\n10,10\n20,0\n10,10\n30,30\n*cancel*\n");
            Assert.Equal(2, Count(o, "class=PositionalLeader"));
            Assert.Contains("line 0.000,0.000 10.000,10.000", o);
            Assert.Contains("line 10.000,10.000 15.450,10.000", o);
            Assert.Contains("line 20.000,0.000 10.000,10.000", o);
            Assert.Contains("line 10.000,10.000 4.550,10.000", o);
        }

        [Fact]
        public void CvtLeaderRejectsACircleTurnsAPlainMLeaderIntoAPositionalLeaderAndBack()
        {
            // In the first sibCvtLeader, the point 100,105 lies on the hole's circle of r=5 and is
            // refused, then L converts the plain MLEADER. The second run, with S, turns it back.
            var o = _f.Run("sibHoleFilling\n100,100\n\nMLEADER\n0,0\n20,10\nNote A\n"
                + "sibCvtLeader\nP\n100,105\nL\n*cancel*\nsibCvtLeader\nS\nL\n*cancel*\n");
            var parts = o.Split(new[] { "Command: sibCvtLeader" }, System.StringSplitOptions.None);
            Assert.Contains("Entity is not a multileader.", parts[1]);
            Assert.Contains("changed", parts[1]);
            Assert.Contains("class=PositionalLeader", parts[1]);
            Assert.Contains("text \"Note A\" at 11.500,9.650", parts[1]);
            Assert.Contains("line 0.000,0.000 10.000,8.750", parts[1]);
            // After converting back, no class tag is printed, but the note text stays.
            Assert.DoesNotContain("class=", parts[2]);
            Assert.Contains("text \"Note A\"", parts[2]);
        }
    }
}
