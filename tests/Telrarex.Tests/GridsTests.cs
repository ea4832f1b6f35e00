/*
 * Checks the sheet and grid commands: template styles copied into a new drawing, the GOST linetype
 * choice, the separate axis, basic inscription and register tables, orthogonal grid plans and
 * their editing, and formats in model and paper space. Each test types a script through the shared
 * host. It then checks the print-out and the entities read back with Last, the newest entity of a
 * type in the current space. Tables are compared by position, width and height, so each placement
 * rule shows as plain arithmetic.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>Grid plans, formats, template tables and GOST linetypes, and the template files they open.</summary>
    [Collection("host")]
    public class GridsTests
    {
        readonly HostFixture _f;
        public GridsTests(HostFixture f) { _f = f; }

        Database Db => _f.Host.Document.Database;
        /// <summary>
        /// Enumerable.Last throws when the current space holds no entity of type T.
        /// </summary>
        T Last<T>() where T : Entity =>
            ((BlockTableRecord)Db.CurrentSpaceId.GetObject(OpenMode.ForRead)).Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<T>().Last();
        static string LinetypeName(ObjectId id) => ((LinetypeTableRecord)id.GetObject(OpenMode.ForRead)).Name;

        [Fact]
        public void NewDocumentGetsTheTemplateStylesWhenAddStylesImmediatelyIsOn()
        {
            // The option is reached by reflection on the loaded plug-in's UserOptions singleton.
            // It is set only around NewDrawing and reset in finally, so later tests on the same
            // host start with it off even if NewDrawing throws.
            var options = Type.GetType("Telrarex.Common.UserOptions, Telrarex").GetProperty("Instance").GetValue(null);
            var add = options.GetType().GetProperty("AddStylesImmediately");
            add.SetValue(options, true);
            try { _f.Host.NewDrawing(); }
            finally { add.SetValue(options, false); }
            // The text style and the dimension style both come from the template, and the
            // dimension style's text style must be that same text style.
            Assert.True(((TextStyleTable)Db.TextStyleTableId.GetObject(OpenMode.ForRead)).Has("GOST-2.304_Type-B"));
            var dim = (DimStyleTable)Db.DimStyleTableId.GetObject(OpenMode.ForRead);
            Assert.Equal("GOST-2.304_Type-B", ((TextStyleTableRecord)((DimStyleTableRecord)dim["SPDS_units-mm"].GetObject(OpenMode.ForRead)).Dimtxsty.GetObject(OpenMode.ForRead)).Name);
        }

        [Fact]
        public void GostLinetypeSetsCeltypeToTheChosenLinetype()
        {
            var output = _f.Run("sibGOSTLinetype\nDASHED_GOST\n");
            // The prompt line starting with Linetypes: lists what is offered, and the axis
            // linetype must be among them.
            Assert.Contains("DASHDOT_axis", output.Split('\n').First(l => l.StartsWith("Linetypes:")));
            Assert.Equal("DASHED_GOST", LinetypeName(Db.Celtype));
        }

        [Fact]
        public void SeparateAxisIsDrawnWithDashDotAxis()
        {
            var output = _f.Run("sibSeparateAxis\n0,0\n0,100\n");
            Assert.Contains("class=SeparateAxis", output);
            // The separate axis is an MLeader; what is checked is the linetype of its leader line.
            Assert.Equal("DASHDOT_axis", LinetypeName(Last<MLeader>().LeaderLineTypeId));
        }

        [Fact]
        public void BasicInscriptionListsTheTemplateTypesAndPlacesTheChosenTableByItsCorner()
        {
            var output = _f.Run("sibBasicInscription\n01\n100,50\n");
            Assert.Contains("[01=Form 3 (drawings)/02=Form 5 (following sheets)]", output);
            Assert.Contains("class=BasicInscription", output);
            // The pick 100,50 is the bottom-right corner of a 185 by 55 table, and the table's
            // position is its top-left corner: 100 - 185 = -85 and 50 + 55 = 105.
            var t = Last<Table>();   // form 3 is 185 x 55 and hangs by its bottom-right corner
            Assert.Equal(new[] { -85.0, 105.0, 185.0, 55.0 }, new[] { t.Position.X, t.Position.Y, t.Width, t.Height });
            Assert.Contains("text \"Изм.\" at -84.000,76.250 h=2.500", output);
        }

        [Fact]
        public void RegisterTablePlacesTheChosenTableScaledToTheAnnotationScale()
        {
            // NewDrawing then RunScript, not Run, so the annotation scale set here is still
            // current when the command runs.
            _f.Host.NewDrawing();
            Db.Cannoscale = (AnnotationScale)Db.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES").GetContext("1:100");
            var output = _f.Host.RunScript("sibRegisterTable\n02\n3000,500\n");
            Assert.Contains("[01=Register of drawings/02=Register of documents]", output);
            var t = Last<Table>();
            // At 1:100 each size is a hundred times the 1:1 one: a 185 by 39 table becomes 18500
            // by 3900, and text height 2.5 becomes 250. The picked point stays the top-left
            // position.
            Assert.Equal(new[] { 3000.0, 500.0, 18500.0, 3900.0 }, new[] { t.Position.X, t.Position.Y, t.Width, t.Height });
            Assert.Contains("text \"Обозначение\" at 3001.000,-375.000 h=250.000", output);
        }

        [Fact]
        public void OrthogonalGridPlanPlacesNamedDashDotAxesAtTheTypedSteps()
        {
            // Three vertical axes 6000 apart and two horizontal ones 5000 apart, starting at
            // 100,200. The verticals fall at x = 100, 6100 and 12100 and the horizontals at y =
            // 200 and 5200, with the total 12000 and each step dimensioned.
            var output = _f.Run("sibOrthogonalGridPlan\n100,200\n3\n6000\n2\n5000\n");
            Assert.Contains("BlockReference layer=0 class=OrthogonalGridPlan", output);
            foreach (var s in new[] { "line 100.000,5205.000 100.000,180.000", "text \"1\" at", "line 12100.000,5205.000 12100.000,180.000", "text \"3\" at",
                                      "line 12105.000,200.000 80.000,200.000", "text \"А\" at", "line 12105.000,5200.000 80.000,5200.000", "text \"Б\" at",
                                      "text \"12000\" at 6100.000,173.000", "text \"6000\" at 9100.000,180.000", "text \"5000\" at 73.000,2700.000" })
                Assert.Contains(s, output);
            var block = (BlockTableRecord)Last<BlockReference>().BlockTableRecord.GetObject(OpenMode.ForRead);
            var axes = block.Cast<ObjectId>().Select(id => id.GetObject(OpenMode.ForRead)).OfType<MLeader>().ToList();
            // Five axes in the grid block, three vertical plus two horizontal, each an MLeader of
            // the block definition.
            Assert.Equal(5, axes.Count);
            Assert.All(axes, a => Assert.Equal("DASHDOT_axis", LinetypeName(a.LeaderLineTypeId)));
        }

        [Fact]
        public void OgpEditChangesDistanceMarkersAndNamesOfTheSelectedGrid()
        {
            // The grid at 0,0 is edited six times in one drawing: once through the grip, then
            // through five typed runs of sibOGPEdit. The last two runs give a name and an axis
            // number that the command turns down before asking again.
            var output = _f.Run("sibOrthogonalGridPlan\n0,0\n3\n6000\n2\n5000\n" +
                                "GRIPMOVE\nL\n11\n01\n3000\n" +          // the edit grip of axis 2 starts sibOGPEdit on it: axis 2 at 3000, axis 3 follows to 9000
                                "sibOGPEdit\nH\n0\n02\n2\nYes\n" +     // axis А gets 2 markers, the next axis is renamed
                                "sibOGPEdit\nV\n2\n04\nД\nNo\n" +      // this axis only
                                "sibOGPEdit\nV\n0\n03\nx\nYes\n" +     // this and the following axes
                                "sibOGPEdit\nV\n1\n04\nЗ\n" +         // a name axes never take
                                "sibOGPEdit\nH\n2\n1\n01\n2000\n");   // there is no third horizontal axis: asked again
            Assert.Contains("Grip number: 11\nCommand: SIBOGPEDIT\nEnter option [Horizontalaxisedit/Verticalaxisedit]: _V\nEnter axis number: 1\n", output);
            // The grip-started run echoes as SIBOGPEDIT, hence the case-blind split. runs[1] is
            // that run, and runs[2] to runs[6] are the typed runs in order.
            var runs = Regex.Split(output, "Command: sibOGPEdit", RegexOptions.IgnoreCase);
            // With axis 2 moved to 3000, axis 3 keeps its 6000 step and lands at 9000. The
            // horizontal axes now reach 9005, and the total dimension reads 9000, centred at 4500.
            Assert.Contains("line 9000.000,5005.000 9000.000,-20.000", runs[1]);
            Assert.Contains("line 9005.000,0.000 -20.000,0.000", runs[1]);
            Assert.Contains("text \"9000\" at 4500.000,-27.000", runs[1]);
            Assert.Contains("text \"3000\" at 1500.000,-20.000", runs[1]);
            Assert.Contains("circle -57.000,0.000 r=5.000", runs[2]);
            Assert.Contains("text \"В\" at -48.225,4998.250", runs[2]);
            Assert.Contains("text \"Д\" at 8998.775,-48.750", runs[3]);
            Assert.Contains("text \"2\" at 2998.775,-48.750", runs[3]);
            Assert.Contains("text \"x1\" at", runs[4]);
            Assert.Contains("text \"x2\" at", runs[4]);
            Assert.Contains("text \"xД\" at", runs[4]);
            // The run given the refused name leaves the grid unchanged.
            Assert.DoesNotContain("Perform iteration", runs[5]);
            Assert.DoesNotContain("changed", runs[5]);
            // There is no third horizontal axis, so the repeated prompt is answered 1 and that
            // axis moves to y=2000.
            Assert.Contains("line 9005.000,2000.000 -20.000,2000.000", runs[6]);
        }

        [Fact]
        public void FormatBuildsTheSheetAndAddsABasicInscriptionAtItsInnerCorner()
        {
            // The answers pick A3, multiplicity 3 and the short side, place the sheet at 1000,0,
            // and add an inscription of type 01.
            var output = _f.Run("sibFormat\nF\n3\nM\n3\nS\nShort\nP\n1000,0\n\nA\n01\n\n");
            Assert.Contains("Create format A3 Landscape with multiplicity 3 by short side or specify", output);
            Assert.Contains("class=Format", output);   // A3x3: 891 x 420, inner frame 20/5 mm in
            // Three times the short side of A3 gives 297 × 3 = 891 by 420. The inner frame sits 20
            // in on the left and 5 on the other sides, from 1020,5 to 1886,415.
            Assert.Contains("pline 1000.000,0.000 1891.000,0.000 1891.000,420.000 1000.000,420.000 1000.000,0.000", output);
            Assert.Contains("pline 1020.000,5.000 1886.000,5.000 1886.000,415.000 1020.000,415.000 1020.000,5.000", output);
            var t = Last<Table>();
            // The 185 by 55 inscription hangs by its bottom-right corner at the inner frame's
            // corner 1886,5, so its top-left corner is 1886 - 185 = 1701 and 5 + 55 = 60.
            Assert.Equal(new[] { 1701.0, 60.0 }, new[] { t.Position.X, t.Position.Y });
            Assert.Contains("class=BasicInscription", output);
        }

        [Fact]
        public void FormatInAPaperLayoutOffersItsSheetAndSitsOnThePaperCorner()
        {
            // Switching CTAB to Layout1 makes the command offer that layout's sheet, which the
            // empty answers accept.
            var output = _f.Run("SETVAR\nCTAB\nLayout1\nsibFormat\n\n\n");
            Assert.Contains("Create format A3 Landscape or specify", output);   // Layout1: ISO A3 420 x 297, margins 5/10 mm
            // The sheet is 420 by 297: from -5 to 415 and from -10 to 287.
            Assert.Contains("pline -5.000,-10.000 415.000,-10.000 415.000,287.000 -5.000,287.000 -5.000,-10.000", output);
            // The format's block reference must be owned by the paper-space block.
            Assert.Equal(BlockTableRecord.PaperSpace, ((BlockTableRecord)Last<BlockReference>().OwnerId.GetObject(OpenMode.ForRead)).Name);
        }
    }
}
