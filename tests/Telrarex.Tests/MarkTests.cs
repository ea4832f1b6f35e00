/*
 * Runs the mark commands, the axis command and sibDipMark on typed input, and checks both the
 * print-out and the model-space MLeaders found by their Telrarex class. Marks filters the current
 * space by the string at XData index 1. Texts pulls every quoted text from the print-out in order,
 * so counts and sequences such as consecutive numbers or axis names compare directly. Some tests
 * change a drawing variable or rename an entity through its wrapper between scripts, then use
 * RunScript so that state carries over.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Telrarex.Entities;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>Mark and axis commands and sibDipMark, run on typed input through the host.</summary>
    [Collection("host")]
    public class MarkTests
    {
        readonly HostFixture _f;
        public MarkTests(HostFixture f) { _f = f; }

        /// <summary>The MLeaders in model space whose Telrarex XData names the class.</summary>
        List<MLeader> Marks(string cls)
        {
            var db = _f.Host.Document.Database;
            var space = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            var list = new List<MLeader>();
            foreach (ObjectId id in space)
                if (id.GetObject(OpenMode.ForRead) is MLeader ml && ml.GetXDataForApplication("Telrarex")?.AsArray()[1].Value as string == cls) list.Add(ml);
            return list;
        }
        static List<string> Texts(string output) => Regex.Matches(output, "text \"([^\"]*)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();

        [Fact]
        public void LevelMarkCreatesThenSelectModeTakesTheBasePointOfThePickedMark()
        {
            // The line is drawn first so that S can pick it and be refused as not a level mark.
            // The later pick at 25,20 lands on the first mark and takes its base point.
            var output = _f.Run("LINE\n0,-50\n100,-50\nsibLevelMark\n10,10\n20,20\n30,20\nS\n50,-50\n25,20\n28,30\n40,30\n*cancel*\n");
            Assert.Contains("Entity is not a level mark.", output);
            Assert.Equal(2, Marks("LevelMark").Count);
            Assert.Contains("line 30.000,20.000 30.000,28.000", output);      // leg from the marker point up
            Assert.Contains("text \"0,010\" at 30.900,28.900", output);        // (20 - 10) mm in metres
            Assert.Contains("text \"0,020\" at 40.900,38.900", output);        // (30 - 10): the picked mark's base point
        }

        [Fact]
        public void LevelMarkTextFollowsInsunits()
        {
            _f.Host.NewDrawing();
            // Insunits decides how the 10-unit rise is written in metres: 10 m gives 10,000, and
            // 10 cm gives 0,100.
            _f.Host.Document.Database.Insunits = UnitsValue.Meters;
            Assert.Contains("text \"10,000\"", _f.Host.RunScript("sibLevelMark\n10,10\n20,20\n30,20\n*cancel*\n"));
            _f.Host.Document.Database.Insunits = UnitsValue.Centimeters;
            Assert.Contains("text \"0,100\"", _f.Host.RunScript("sibLevelMark\n10,10\n20,20\n30,20\n*cancel*\n"));
        }

        [Fact]
        public void LevelMarkOnPlanShowsZeroInABox()
        {
            // The second sibLevelMarkOnPlan is cancelled at once, so one mark and one text remain.
            var output = _f.Run("sibLevelMarkOnPlan\n50,50\nsibLevelMarkOnPlan\n*cancel*\n");
            Assert.Single(Marks("LevelMarkOnPlan"));
            Assert.Equal(new[] { "0,000" }, Texts(output));
            // Counts the indented line primitives in the print-out: four are expected for the one
            // mark.
            Assert.Equal(4, Regex.Matches(output, "\n    line ").Count);
        }

        [Theory]
        [InlineData("sibNodeMark", "NodeMark")]
        [InlineData("sibPositionalMark", "PositionalMark")]
        public void NodeAndPositionalMarksTakeConsecutiveNames(string command, string cls)
        {
            // Two points make two marks of the class, and the second printed number must be one
            // more than the first.
            var output = _f.Run(command + "\n100,100\n110,100\n*cancel*\n");
            Assert.Equal(2, Marks(cls).Count);
            Assert.Contains("circle 100.000,100.000 r=5.000\n", output);
            Assert.Contains("circle 110.000,100.000 r=5.000\n", output);
            var names = Texts(output).Select(int.Parse).ToList();
            Assert.Equal(names[0] + 1, names[1]);
        }

        [Fact]
        public void FragmentMarkDrawsABraceBetweenThePoints()
        {
            // The first run is cancelled before any point, so only the second makes a mark.
            var output = _f.Run("sibFragmentMark\n*cancel*\nsibFragmentMark\n10,10\n30,10\n");
            Assert.Single(Marks("FragmentMark"));
            Assert.Contains("arc 15.000,10.000 r=5.000 from 10.000,10.000 to 15.000,5.000", output);
            Assert.Contains("arc 25.000,10.000 r=5.000 from 25.000,5.000 to 30.000,10.000", output);
            Assert.Matches("text \"\\d+\" at 18.775,-4.400", output);       // under the brace tip at 20,0
        }

        [Fact]
        public void RevisionMarksAreNumberedOnAndLeadToTheInsertionPoint()
        {
            var output = _f.Run("sibRevisionMark\n50,50\n60,60\n70,50\n80,60\n*cancel*\n");
            Assert.Equal(2, Marks("RevisionMark").Count);
            // the mark sits on the 60° leader from the insertion point: (60,60) projected is (56.830,61.830)
            Assert.Contains("line 56.830,61.830 50.000,50.000", output);
            Assert.Contains("line 76.830,61.830 70.000,50.000", output);
            // Numbering goes on: the second mark's number is the first's plus one.
            var numbers = Texts(output).Select(int.Parse).ToList();
            Assert.Equal(numbers[0] + 1, numbers[1]);
        }

        [Fact]
        public void DipMarkRefusesALineOffTheDrawingPlane()
        {
            // The line rises from z=0 to z=50, so the point picked on it is off the drawing plane
            // and no dip mark is made.
            var output = _f.Run("LINE\n600,0,0\n700,0,50\nsibDipMark\n650,0,25\n");
            Assert.Contains("Entity is located on a different plane.", output);
            Assert.Empty(Marks("DipKey"));
        }

        [Fact]
        public void DipMarkOnALineAndACircleShowsTheGradientOfTheTangent()
        {
            // 50,25 lies on the line and 60,40 places the text. 60,30 lands on that new dip mark
            // and is refused. 220,0 on the circle and 230,10 then make the second mark.
            var output = _f.Run("LINE\n0,0\n100,50\nCIRCLE\n200,0\n20\nsibDipMark\n50,25\n60,40\n60,30\n220,0\n230,10\n*cancel*\n");
            Assert.Contains("Entity is not a curve.", output);                 // 60,30 picks the first dip mark
            var marks = Marks("DipKey").Select(m => new DipKey(m)).ToList();
            Assert.Equal(2, marks.Count);
            Assert.True(marks[0].PointOnCurve.IsEqualTo(new Point3d(50, 25, 0)));
            // Projecting 60,40 on the tangent through 50,25 with direction (2,1): the offset
            // (10,15) dotted with (2,1) is 35, and 35 / 5 is 7, giving 50,25 + 7·(2,1) = 64,32.
            Assert.True(marks[0].ContentsPosition.IsEqualTo(new Point3d(64, 32, 0)));   // (60,40) projected on the tangent
            // The line rises 50 over 100, written 1:2.
            Assert.Contains("text \"1:2\"", output);
            Assert.Contains("line 64.000,32.000 54.743,27.371", output);       // shelf down the slope
            Assert.Contains("text \"1:0\"", output);                           // vertical tangent of the circle at 220,0
            Assert.Contains("line 220.000,10.000 220.000,-0.350", output);
        }

        [Fact]
        public void LineConstructionMarkPutsBothStringsAtTheTextPoint()
        {
            // The two strings typed after the points become the main and the second text.
            var output = _f.Run("sibLineConstructionMark\n100,100\n140,100\n150,105\nMain\nSecond\n");
            Assert.Single(Marks("LineConstructionMark"));
            Assert.Contains("line 140.000,100.000 150.000,100.000", output);   // the line carried on to the text point
            Assert.Contains("text \"Main\" at 136.250,100.900", output);        // block ends 1.5 before x = 150
            Assert.Contains("text \"Second\" at 133.800,95.600", output);
        }

        [Fact]
        public void SeparateAxisNamesFollowTheSkippedLetterRule()
        {
            var output = _f.Run("sibSeparateAxis\n200,0\n200,50\n");
            Assert.Contains("line 200.000,0.000 200.000,50.000", output);
            Assert.Contains("circle 200.000,65.000 r=5.000", output);
            using (var tr = _f.Host.Document.Database.TransactionManager.StartTransaction())
            {
                // Renames the first axis through its wrapper inside a committed transaction,
                // outside any command.
                new SeparateAxis(Marks("SeparateAxis")[0]).AxisName1 = "Ж";    // as the properties palette renames it
                tr.Commit();
            }
            // The middle command is cancelled after one point and makes no axis, so there are
            // three axes in all; the new names continue from Ж.
            output = _f.Host.RunScript("sibSeparateAxis\n220,0\n220,50\nsibSeparateAxis\n240,0\n*cancel*\nsibSeparateAxis\n260,0\n260,50\n");
            Assert.Equal(3, Marks("SeparateAxis").Count);
            Assert.Equal(new[] { "Ж", "И", "К" }, Texts(output));             // the rename prints first, made outside a command; З and Й are skipped
            using (var tr = _f.Host.Document.Database.TransactionManager.StartTransaction())
            {
                new SeparateAxis(Marks("SeparateAxis")[0]).AxisName1 = "Y";
                tr.Commit();
            }
            output = _f.Host.RunScript("sibSeparateAxis\n280,0\n280,50\n");
            // After Y the next name skips Z and doubles to AA.
            Assert.Equal(new[] { "Y", "AA" }, Texts(output));                  // Z is skipped, and past the last letter they double
        }

        [Fact]
        public void DeadJointPutsItsTextOnTheShelf()
        {
            // The second sibDeadJoint is cancelled after one point, so only one joint is kept.
            var output = _f.Run("sibDeadJoint\n300,0\n320,20\n340,25\nsibDeadJoint\n400,0\n*cancel*\n");
            Assert.Single(Marks("DeadJoint"));
            Assert.Contains("line 300.000,0.000 320.000,20.000", output);
            Assert.Contains("line 320.000,20.000 340.000,20.000", output);     // shelf at the corner's height
            Assert.Contains("text \"ГОСТ 5264-80-С\" at 304.200,20.900", output);
            Assert.Contains("text \"№1\" at 307.631,8.904", output);          // on the middle of the leader
        }
    }
}
