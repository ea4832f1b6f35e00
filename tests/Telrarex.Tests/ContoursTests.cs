/*
 * Each test types a command script into the shared host and reads the print-out it returns. The
 * print-out lists the entities added or changed, with their class tag, followed by the lines,
 * arcs, circles and polygons their overrules draw. The assertions match exact coordinates from
 * that text. One test also edits a stored property in a transaction and regenerates the drawing,
 * and a theory checks that bad input prints a message and creates no tagged entity.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>Polyline, circle and wipeout commands run from typed input; the print-out shows what their overrules draw.</summary>
    [Collection("host")]
    public class ContoursTests
    {
        readonly HostFixture _f;
        public ContoursTests(HostFixture f) { _f = f; }

        /// <summary>
        /// An open polyline 100,0 → 140,0 → 140,20, ended by the blank line. Picks at 120,0 land on
        /// its first segment and picks at 140,10 on its second.
        /// </summary>
        const string Plate = "PLINE\n100,0\n140,0\n140,20\n\n";

        [Fact]
        public void BreakingMasksBetweenTheTwoPointsAndTheSkewWithZigzagLines()
        {
            var o = _f.Run("sibBreaking\n0,10\n30,10\n15,14\n");
            Assert.Contains("Wipeout layer=0 class=Breaking", o);
            // The expected masks run along y=10 and along the skew point's y=14, reaching 3 past
            // each picked point (x from -3 to 33). The zigzag spans 12.5 to 17.5, centred on the
            // midpoint 15.
            Assert.Contains("pline -3.000,10.000 12.500,10.000 13.750,15.000 16.250,5.000 17.500,10.000 33.000,10.000", o);
            Assert.Contains("pline 33.000,14.000 17.500,14.000 16.250,9.000 13.750,19.000 12.500,14.000 -3.000,14.000", o);
            // drawn right to left: the mask still closes on its own first vertex
            o = _f.Run("sibBreaking\n440,0\n400,0\n420,10\n");
            Assert.Contains("polygon 400.000,0.000 417.500,0.000 418.750,5.000 421.250,-5.000 422.500,0.000 440.000,0.000 440.000,10.000 422.500,10.000 421.250,5.000 418.750,15.000 417.500,10.000 400.000,10.000 400.000,0.000 filled", o);
        }

        [Fact]
        public void BoundingFormDrawsHatchStripsOnANewAndAConvertedPolyline()
        {
            // This draws a new polyline 0,0 → 40,0, then the P option converts the plate picked at
            // 140,10. The first match below is for the new polyline and the second for the changed
            // plate, whose strip lies across its vertical segment.
            var o = _f.Run(Plate + "sibBoundingForm\nT\nH\n0,0\n40,0\n\nP\n140,10\n*cancel*\n");
            Assert.Matches(@"added \w+ Polyline layer=0 class=BoundingForm", o);
            Assert.Contains("line 36.250,0.000 36.250,10.000", o);
            Assert.Matches(@"changed \w+ Polyline layer=0 class=BoundingForm", o);
            Assert.Contains("line 140.000,11.250 130.000,11.250", o);
        }

        [Fact]
        public void WeldJointTicksALineAndArcContour()
        {
            var o = _f.Run("sibWeldJoint\n0,0\n40,0\nA\n60,20\n*cancel*\n");
            Assert.Contains("class=WeldJoint", o);
            // The line ends at 40,0, and the arc to 60,20 continues tangentially, so its centre is
            // 40,20 and its radius is 20.
            Assert.Contains("arc 40.000,20.000 r=20.000 from 40.000,0.000 to 60.000,20.000", o);
            Assert.Contains("line 39.000,0.000 39.000,2.000", o);
            // a stripe step of 0, as the palette may set it: the joint draws without ticks instead of hanging
            var db = _f.Host.Document.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
                // This takes the last entity in the current space, which is the joint drawn above.
                var joint = new WeldJoint((Polyline)tr.GetObject(space.Cast<ObjectId>().Last(), OpenMode.ForWrite));
                joint.StripeStep = 0;
                // The stripe step reaches the drawing only once SaveXProp stores it and the
                // transaction commits, so the REGEN below draws from the stored value.
                joint.SaveXProp();
                tr.Commit();
            }
            o = _f.RunWithin("REGEN\n", 20);
            Assert.Contains("class=WeldJoint", o);
            Assert.DoesNotContain("line 39.000,0.000 39.000,2.000", o);
        }

        [Fact]
        public void WeldLegFillsTheCornerOfTwoPickedEdges()
        {
            // Two lines meet at the origin. The picks at 20,0 and 0,15 each land on one of them,
            // and the expected fill is the triangle with 5-unit legs at that corner.
            var o = _f.Run("LINE\n0,0\n40,0\nLINE\n0,0\n0,30\nsibWeldLeg\n20,0\n0,15\n");
            Assert.Contains("class=WeldLeg", o);
            Assert.Contains("polygon 0.000,0.000 5.000,0.000 0.000,5.000 0.000,0.000 filled", o);
        }

        [Fact]
        public void WeldAssemblyTeeCyclesToTwoSidedFilletsOnAccept()
        {
            // A plate 0..100 × 50..60 with a stem 40..50 × 60..110 standing on it forms a tee.
            var o = _f.Run("PLINE\n0,50\n100,50\n100,60\n0,60\n0,50\n\nPLINE\n40,60\n50,60\n50,110\n40,110\n40,60\n\n" +
                           "sibWeldAssembly\nT\n70,50\n50,100\n30,80\n\n\n\nA\n");
            Assert.Contains("class=WeldAssembly", o);
            Assert.Contains("arc 42.929,52.929 r=18.478 from 60.000,60.000 to 50.000,70.000", o);
            Assert.Contains("arc 47.071,52.929 r=18.478 from 30.000,60.000 to 40.000,70.000", o);
        }

        [Fact]
        public void AllocationRangeCrossesThePickedCurveBetweenTheBoundaries()
        {
            // The pick 50,0 lies on the polyline and the boundaries lie at y=-20 and y=30. The
            // expected output is a 0.75 circle at the pick and a 4.5-wide bar (47.75 to 52.25) at
            // each boundary.
            var o = _f.Run("PLINE\n0,0\n100,0\n\nsibAllocationRange\n50,0\n50,-20\n50,30\n");
            Assert.Contains("class=AllocationRange", o);
            Assert.Contains("circle 50.000,0.000 r=0.750", o);
            Assert.Contains("line 52.250,-20.000 47.750,-20.000", o);
            Assert.Contains("line 52.250,30.000 47.750,30.000", o);
        }

        [Fact]
        public void EndMarkerHooksBothEndsOfThePickedPolyline()
        {
            var o = _f.Run(Plate + "sibEndMarker\n120,0\n");
            Assert.Matches(@"changed \w+ Polyline layer=0 class=EndMarker", o);
            Assert.Contains("arc 100.000,-1.500 r=1.500 from 100.000,0.000 to 100.000,-3.000", o);
        }

        [Fact]
        public void HoleFillingFillsTheDefaultTopLeftAndBottomRightQuartersAndConvertsACircle()
        {
            // The hole is placed at 0,0, then the C option converts the circle of radius 8 at
            // 100,0, picked at 108,0 on its rim.
            var o = _f.Run("CIRCLE\n100,0\n8\nsibHoleFilling\n0,0\nC\n108,0\n*cancel*\n");
            Assert.Contains("arc 0.000,0.000 r=5.000 from 0.000,5.000 to -5.000,0.000 sector", o);
            Assert.Contains("arc 0.000,0.000 r=5.000 from 0.000,-5.000 to 5.000,0.000 sector", o);
            Assert.Matches(@"changed \w+ Circle layer=0 class=HoleFilling", o);
            // Esc at an option's own prompt ends the command
            o = _f.RunWithin("sibHoleFilling\nD\n*cancel*\nsibHoleFilling\n20,0\n*cancel*\n", 20);
            // A single diameter prompt shows that Esc at D ended the first command rather than
            // asking again.
            Assert.Single(Regex.Matches(o, "Specify hole diameter"));
            Assert.Matches(@"added \w+ Circle layer=0 class=HoleFilling", o);
        }

        [Theory]
        [InlineData("sibBreaking\n5,5\n5,5\n5,5\n", "Breaking is too thin.")]
        [InlineData("LINE\n0,20,5\n50,20,5\nsibAllocationRange\n20,20\n", "Entity is located on a different plane.")]
        [InlineData("LINE\n0,40\n50,40\nsibEndMarker\n25,40\n*cancel*\n", "Selected object is not a polyline.")]
        [InlineData("LINE\n0,60\n50,60\nSELECT\nL\n\nsibOGPEdit\n", "Select an orthogonal grid plan.")]
        public void AMistakeIsToldAndMakesNothing(string script, string message)
        {
            var o = _f.Run(script);
            Assert.Contains(message, o);
            // No "class=" in the print-out means no tagged entity was added or changed.
            Assert.DoesNotContain("class=", o);
        }
    }
}
