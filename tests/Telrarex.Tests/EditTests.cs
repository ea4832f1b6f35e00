/*
 * Drives the host's standard edit commands against entities made by the plug-in's creation
 * scripts: move, rotate, scale, mirror, copy, explode, grip edits, osnap and list, the overrule
 * toggle and a save-and-reopen. Each test joins one of the script constants to an edit command
 * that picks the newest entity with L. It then checks the print-out after that command, and where
 * needed reads the entities back from the current space through Entities. All tests share one host
 * through the collection fixture, and Run starts each script in a new drawing.
 */
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>The host's edit commands on SPDS entities, through the plug-in's overrules.</summary>
    [Collection("host")]
    public class EditTests
    {
        /// <summary>
        /// The one host of the test run, handed in by xUnit from the host collection fixture.
        /// </summary>
        readonly HostFixture _f;
        public EditTests(HostFixture f) { _f = f; }

        /// <summary>
        /// Creation scripts used as prefixes. Each line is one typed answer: an empty line ends a
        /// point list, and *cancel* ends a command that keeps asking for more.
        /// </summary>
        const string Chain = "sibChainLeader\n0,0\n10,0\n\n20,10\n";
        const string Level = "sibLevelMark\n0,0\n5,2\n10,2\n*cancel*\n";
        const string Contour = "sibBoundingForm\n0,0\n20,0\n20,10\n\n*cancel*\n";
        const string Hole = "sibHoleFilling\n0,0\n*cancel*\n";
        const string Grid = "sibOrthogonalGridPlan\n0,0\n2\n10\n2\n10\n";

        /// <summary>
        /// Cuts the print-out from the last echo of the command onward, so primitives printed when
        /// the entity was created are not matched. If the command never echoed, LastIndexOf gives
        /// -1 and Substring throws.
        /// </summary>
        static string After(string output, string command) => output.Substring(output.LastIndexOf("Command: " + command));

        [Fact]
        public void MoveShiftsTheLeaderByTheDisplacement()
        {
            // The displacement from 0,0 to 10,5 moves every point by (10,5). The arrow tip made at
            // 10,0 shows at 20,5, and the shelf text made at 21.5,0.9 shows at 31.5,5.9.
            var o = After(_f.Run(Chain + "MOVE\nL\n0,0\n10,5\n"), "MOVE");
            Assert.Contains("class=ChainLeader", o);
            Assert.Contains("line 10.000,5.000 30.000,5.000", o);
            Assert.Contains("polygon 20.000,5.000 23.000,4.500 23.000,5.500 filled", o);
            Assert.Contains("text \"1\" at 31.500,5.900", o);
        }

        [Fact]
        public void RotateTurnsTheLevelMarkAndKeepsItsLevel()
        {
            // A 90° turn about 0,0 maps (x,y) to (-y,x), so the leg made from 5,2 now starts at
            // -2,5. The printed level stays 0,002, the 2 mm rise of the mark as made.
            var o = After(_f.Run(Level + "ROTATE\nL\n0,0\n90\n"), "ROTATE");
            Assert.Contains("line -2.000,5.000 -2.000,11.500", o);
            Assert.Contains("line -10.000,10.000 -10.000,24.650", o);
            Assert.Contains("text \"0,002\" at -10.900,10.900", o);
        }

        [Fact]
        public void RotateByANegativeAngleTurnsTheHoleSectorsAndScrewClockwise()
        {
            // The S and Y answers before the point are part of the creation input. The -45° turn
            // is clockwise, so both r=5 sectors and the r=5.5 screw arc are checked at their
            // turned end points.
            var o = After(_f.Run("sibHoleFilling\nS\nY\n0,0\n*cancel*\nROTATE\nL\n0,0\n-45\n"), "ROTATE");
            Assert.Contains("arc 0.000,0.000 r=5.000 from 3.536,3.536 to -3.536,3.536 sector", o);
            Assert.Contains("arc 0.000,0.000 r=5.000 from -3.536,-3.536 to 3.536,-3.536 sector", o);
            Assert.Contains("arc 0.000,0.000 r=5.500 from 4.505,-3.155 to -3.155,-4.505", o);
        }

        [Fact]
        public void ScaleGrowsTheHoleThroughOverallScale()
        {
            // Scaling by 2 about the centre doubles what is drawn: the r=5 circle prints at r=10,
            // and the line out to 7 prints out to 14.
            var o = After(_f.Run(Hole + "SCALE\nL\n0,0\n2\n"), "SCALE");
            Assert.Contains("circle 0.000,0.000 r=10.000", o);
            Assert.Contains("line 0.000,0.000 14.000,0.000", o);
            var c = Entities<Circle>().Single();
            Assert.Equal(5, c.Radius, 6); // the wrapper keeps the diameter and draws it times OverallScale
            // Group code 1040 is a real in XData; one such value must equal the scale factor 2.
            Assert.Contains(c.GetXDataForApplication("Telrarex").AsArray(), tv => tv.TypeCode == 1040 && (double)tv.Value == 2);
        }

        [Fact]
        public void MirrorKeepsTheHatchOnTheMirroredSideOfTheContour()
        {
            // Mirroring across the line x=30 maps x to 60 - x. The contour 0,0 20,0 20,10 becomes
            // 60,0 40,0 40,10, and the hatch band must follow onto the same side of it.
            var o = After(_f.Run(Contour + "MIRROR\nL\n30,0\n30,10\n"), "MIRROR");
            Assert.Contains("pline 60.000,0.000 40.000,0.000 40.000,10.000", o);
            Assert.Contains("polygon 40.000,10.000 40.000,0.000 60.000,0.000 60.000,4.000 44.000,4.000 44.000,10.000 40.000,10.000", o);
        }

        [Fact]
        public void CopyOfAGridIsAGridOfTheSameStyle()
        {
            // Copying by (100,0) must give a grid whose circles and texts are offset by 100 in x,
            // and whose reference names the same predefined style.
            var o = After(_f.Run(Grid + "COPY\nL\n0,0\n100,0\n"), "COPY");
            Assert.DoesNotContain("Exception", o);
            Assert.Contains("added", o);
            Assert.Contains("BlockReference layer=0 class=OrthogonalGridPlan style=\"Orthogonal grid plan [Predefined]\"", o);
            Assert.Contains("circle 100.000,-47.000 r=5.000", o);
            Assert.Contains("text \"10\" at 105.000,-27.000", o);
            var refs = Entities<BlockReference>();
            Assert.Equal(2, refs.Count);
            // The copy points at a block definition of its own, not the original's. Group code
            // 1004 is a binary chunk in XData.
            Assert.NotEqual(refs[0].BlockTableRecord, refs[1].BlockTableRecord);
            Assert.All(refs, r => Assert.Contains(r.GetXDataForApplication("Telrarex").AsArray(), tv => tv.TypeCode == 1004)); // the grid data survives
        }

        [Fact]
        public void ExplodeGivesPlainPiecesWithoutSpdsData()
        {
            // Exploding the contour must erase it and add plain pieces: exactly one hatch and one
            // polyline, compared by sorted type name.
            var o = After(_f.Run(Contour + "EXPLODE\nL\n"), "EXPLODE");
            Assert.Contains("added", o);
            Assert.Contains("erased", o);
            var pieces = Entities<Entity>();
            Assert.Equal(new[] { "Hatch", "Polyline" }, pieces.Select(e => e.GetType().Name).OrderBy(n => n));
            // A piece without XData gives null, counted as 0. A piece may carry at most one XData
            // value for the application.
            Assert.All(pieces, e => Assert.True((e.GetXDataForApplication("Telrarex")?.AsArray().Length ?? 0) <= 1));
        }

        [Fact]
        public void MovingTheAddGripAddsALeader()
        {
            // GRIPS lists the grips of the last entity. GRIPMOVE then moves grip 4, the add/remove
            // grip at 0,1.5, to 5,3, which adds a leader whose arrow tip lands at 5,0.
            var o = _f.Run(Chain + "GRIPS\nL\nGRIPMOVE\nL\n4\n5,3\n");
            Assert.Contains("grip 4: 0.000,1.500 (TelrarexAddRemoveGripData)", o);
            Assert.Contains("polygon 5.000,0.000 8.000,-0.500 8.000,0.500 filled", After(o, "GRIPMOVE"));
            Assert.Equal(3, Entities<MLeader>().Single().LeaderLineCount);
        }

        [Fact]
        public void OsnapListAndExtentsOfALeader()
        {
            // OSNAP prints the leader's endpoint snaps, and LIST prints its extents and the host's
            // own MLEADER listing, all from one drawing.
            var o = _f.Run(Chain + "OSNAP\nL\nLIST\nL\n");
            Assert.Contains("ModeEnd: 0.000,0.000 10.000,0.000 20.000,0.000", o);
            Assert.Contains("extents: 0.000,-0.500 - 25.450,4.400", o);
            Assert.Contains("MLEADER  Layer: \"0\"", o);
        }

        [Fact]
        public void ToggleDrawsTheHoleAsAPlainCircleThenAsAnSpdsEntityAgain()
        {
            // Splitting at each toggle echo gives three parts. parts[0] is the creation; parts[1]
            // follows switching the overrule off, where the hole is a bare circle without sectors;
            // parts[2] follows switching it back on.
            var parts = _f.Run(Hole + "sibToggleOverrule\nsibToggleOverrule\n").Split(new[] { "Command: sibToggleOverrule" }, System.StringSplitOptions.None);
            Assert.Contains("circle 0.000,0.000 r=5.000", parts[1]);
            Assert.DoesNotContain("sector", parts[1]);
            Assert.Contains("sector", parts[2]);
        }

        [Fact]
        public void SaveAsThenOpenBringsBackTheEntitiesAndTheirStyles()
        {
            var file = Path.Combine(Path.GetTempPath(), "telrarex-edit-test.dwg");
            // Makes one entity of each SPDS class in a single drawing, each at its own point.
            _f.Run(Chain + "sibLevelMark\n0,50\n5,52\n10,52\n*cancel*\nsibBoundingForm\n50,0\n70,0\n70,10\n\n*cancel*\nsibHoleFilling\n100,100\n*cancel*\nsibOrthogonalGridPlan\n200,200\n2\n10\n2\n10\n");
            var before = Entities<Entity>().Select(AcadHost.Host.Describe).ToList();
            // RunScript rather than Run, so the drawing just filled is the one saved. After OPEN
            // the same descriptions must come back, in the same order.
            var o = _f.Host.RunScript("SAVEAS\n" + file + "\nOPEN\n" + file + "\n");
            Assert.DoesNotContain("error", o);
            var after = Entities<Entity>().Select(AcadHost.Host.Describe).ToList();
            Assert.Equal(before, after);
            foreach (var c in new[] { "ChainLeader", "LevelMark", "BoundingForm", "HoleFilling", "OrthogonalGridPlan" })
                Assert.Contains(after, d => d.Contains("class=" + c + " style=\""));
        }

        /// <summary>
        /// Lists the entities of type T in the current space, in the order the space holds them,
        /// each opened for read.
        /// </summary>
        System.Collections.Generic.List<T> Entities<T>() where T : Entity
        {
            var db = _f.Host.Document.Database;
            var space = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            return space.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().ToList();
        }
    }
}
