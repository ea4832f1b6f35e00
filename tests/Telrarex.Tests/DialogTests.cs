using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using AcadHost;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>The dialogs run in the host's thread: a WinForms timer finds the form once it is shown, drives it like a user
    /// (grid value, check box, button) and lets it close. Options.xml and UserProfile.xml go to a temporary folder.</summary>
    [Collection("host")]
    public class DialogTests : IDisposable
    {
        readonly HostFixture _f;
        /// <summary>
        /// A new folder per test instance, so saved profiles and options do not meet another
        /// test's; Dispose deletes it.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "telrarex-dialogs-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// May be null; setting null back in Dispose removes the variable again.
        /// </summary>
        readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly object _options;
        readonly Dictionary<PropertyInfo, object> _oldOptions = new Dictionary<PropertyInfo, object>();
        /// <summary>
        /// The initializer runs on construction, before the test edits anything, so this is the
        /// default style as it stood before.
        /// </summary>
        readonly object _oldDefaultStyle = DefaultLevelMarkOnPlanStyle;

        public DialogTests(HostFixture f)
        {
            _f = f;
            Directory.CreateDirectory(_dir);
            // The options file is then written under this folder, at SPDS Extension/Options.xml.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);
            _options = OptionsType.GetProperty("Instance").GetValue(null);
            // Snapshot every writable option before the profile path below is changed, so Dispose
            // restores that path too.
            foreach (var p in OptionsType.GetProperties().Where(p => p.CanWrite)) _oldOptions[p] = p.GetValue(_options);
            OptionsType.GetProperty("UserProfilePath").SetValue(_options, Path.Combine(_dir, "UserProfile.xml"));
        }

        public void Dispose()
        {
            // a saved edit of the default style leaves the edited style default: give the next tests the old one back
            _oldDefaultStyle.GetType().GetProperty("IsDefault").SetValue(_oldDefaultStyle, true);
            foreach (var kv in _oldOptions) kv.Key.SetValue(_options, kv.Value);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// The argument true makes a renamed type throw here rather than give null. Each access
        /// looks the style up anew.
        /// </summary>
        static object DefaultLevelMarkOnPlanStyle => Type.GetType("Telrarex.Styles.StyleManager, Telrarex", true)
            .GetMethod("GetDefaultStyle").Invoke(null, new object[] { Type.GetType("Telrarex.Entities.LevelMarkOnPlan, Telrarex", true) });
        static Type OptionsType => Type.GetType("Telrarex.Common.UserOptions, Telrarex", true);

        /// <summary>Runs the script (in the current drawing); when a form of the named type is shown, <paramref name="drive"/> works it (on the UI loop).</summary>
        string RunWithForm(string script, string formType, Action<Form> drive)
        {
            // The timer ticks on this UI thread, so the flags need no locking; they are read once
            // RunScript returns.
            Exception error = null; bool driven = false;
            // Without the form by then the timer stops and the driven check below fails.
            var deadline = DateTime.Now.AddSeconds(30);
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // a message box fails the test and is answered No, so that the dialog still closes
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "MessageBoxForm");
                // Only the first error is kept; returning leaves the form for a later tick.
                if (box != null) { error = error ?? new Exception("message box: " + box.Text); box.DialogResult = DialogResult.No; return; }
                if (driven) return;
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == formType && x.Visible);
                if (form == null) { if (DateTime.Now > deadline) timer.Stop(); return; }
                driven = true;
                // A failure inside drive is kept and rethrown after the script, with its output,
                // instead of escaping from the tick.
                try { drive(form); } catch (Exception x) { error = x; }
                if (form.Visible && form.Modal) form.BeginInvoke((Action)form.Close); // outside this tick, which a box would block
            };
            timer.Start();
            string output;
            // The timer goes even if the script throws, so no tick reaches a later test.
            try { output = _f.Host.RunScript(script); } finally { timer.Dispose(); }
            Assert.True(driven, formType + " was not shown:\n" + output);
            if (error != null) throw new Exception("while driving " + formType + ":\n" + output, error);
            return output;
        }

        /// <summary>
        /// Searches all descendants; Single fails on a name that is missing or repeated.
        /// </summary>
        static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        static IEnumerable<GridItem> Items(GridItem item) => new[] { item }.Concat(item.GridItems.Cast<GridItem>().SelectMany(Items));

        /// <summary>Types a value into a row of the property grid, as the user does (converter, PropertyValueChanged).</summary>
        static void SetGridValue(PropertyGrid grid, string property, string text)
        {
            // Climb to the root so rows outside the selected one's category are found too.
            var root = grid.SelectedGridItem;
            while (root.Parent != null) root = root.Parent;
            // The first row of that name, depth first; none throws.
            var item = Items(root).First(i => i.PropertyDescriptor?.Name == property);
            var args = new object[] { text, null };
            // The grid item's own SetValue(object, out string): false means rejected, with the
            // reason left in args[1].
            var ok = (bool)item.GetType().GetMethod("SetValue", new[] { typeof(object), typeof(string).MakeByRefType() }).Invoke(item, args);
            Assert.True(ok, "grid rejected " + property + "=" + text + ": " + args[1]);
        }

        static Entity LastEntity(Database db)
        {
            var space = (BlockTableRecord)db.CurrentSpaceId.GetObject(OpenMode.ForRead);
            return space.Cast<ObjectId>().Select(id => (Entity)id.GetObject(OpenMode.ForRead)).Last();
        }

        /// <summary>Creates a level mark on plan (after what <paramref name="first"/> draws), opens the palette with sibProperties and selects the mark; returns the shown palette.</summary>
        Form OpenPaletteOnNewLevelMarkOnPlan(string first = "")
        {
            _f.Run(first + "sibLevelMarkOnPlan\n10,10\nsibProperties\nSELECT\nL\n\n");
            // Pump messages so the palette follows the new selection before it is looked up.
            for (int i = 0; i < 10; i++) Application.DoEvents();
            return Application.OpenForms.Cast<Form>().Single(x => x.Visible && x.Controls.Find("propertyCtrl", true).Any());
        }

        /// <summary>Clicks Save in the palette (with or without Apply to all) and returns what the REGEN it sends prints before its command line.</summary>
        string SaveInPalette(Form palette, bool applyToAll)
        {
            Find<CheckBox>(palette, "checkBox_ApplyToAll").Checked = applyToAll;
            Find<Button>(palette, "button_Save").PerformClick();
            for (int i = 0; i < 10; i++) Application.DoEvents();
            palette.Hide();
            // An empty script collects what the save sent to the command line, its REGEN included.
            var output = _f.Host.RunScript("");
            Assert.Contains("Command: regen", output);
            return output.Substring(0, output.IndexOf("Command: regen")); // the entities the save changed outside a command
        }

        /// <summary>In the palette: types the text gap, saves it with Apply to all: the level mark's frame keeps the gap.</summary>
        void SaveGapInPalette(Form palette, string gap)
        {
            SetGridValue(Find<PropertyGrid>(palette, "propertyGrid"), "Gap", gap);
            Assert.Matches("changed \\w+ MLeader layer=0 class=LevelMarkOnPlan", SaveInPalette(palette, true));
        }

        [Fact]
        public void PropertiesPaletteShowsTheStyleOfTheSelectedEntityAndSavesAChangeToIt()
        {
            // Two node marks first, so the save at 80,10 is checked against the one at 50,10 it
            // must leave alone.
            var palette = OpenPaletteOnNewLevelMarkOnPlan("sibNodeMark\n50,10\n*cancel*\nsibNodeMark\n80,10\n*cancel*\n");
            var combo = (ToolStripComboBox)Find<ToolStrip>(palette, "toolStrip").Items["toolStripComboBox_Entity"];
            Assert.Equal("Level mark on plan", combo.Text);
            var shown = Assert.Single(Find<PropertyGrid>(palette, "propertyGrid").SelectedObjects);
            var entity = LastEntity(_f.Host.Document.Database);
            // The fourth Telrarex xdata value is the style Id, matching what the grid shows.
            Assert.Equal(entity.GetXDataForApplication("Telrarex").AsArray()[3].Value, shown.GetType().GetProperty("Id").GetValue(shown).ToString());

            // the palette follows another selection; saved without Apply to all, the change goes to the selected node mark alone
            _f.Host.RunScript("SELECT\n80,10\n\n");
            for (int i = 0; i < 10; i++) Application.DoEvents();
            Assert.Equal("Node mark", combo.Text);
            SetGridValue(Find<PropertyGrid>(palette, "propertyGrid"), "TextHeight", "5");
            var saved = SaveInPalette(palette, false); // one entity changed: the node mark at 80,10 now has a style of the drawing
            // Anchored: the save prints exactly one changed entity, the node mark at 80,10, with
            // its indented lines.
            Assert.Matches("^  changed \\w+ MLeader layer=0 class=NodeMark style=\"Node mark\" {[-0-9a-f]+}\n    circle 80.000,10.000 r=5.000 filled\n(    .*\n)*$", saved);
            _f.Host.RunScript("sibProperties\nSELECT\nL\n\n"); // the level mark again
            for (int i = 0; i < 10; i++) Application.DoEvents();

            SaveGapInPalette(palette, "2");
            // the frame around "0,000" (text at 12,9) now keeps the gap 2 instead of 0.9
            var mark = Host.Describe(entity);
            Assert.DoesNotContain("[Predefined]", mark); // a style of the drawing now
            // The frame's bottom at y 7 is the text's 9 minus the gap 2.
            Assert.Contains("line 10.000,7.000 26.250,7.000", mark);
        }

        [Fact]
        public void StylesEditorSavesAChangedStyleToTheEntitiesOfThatStyle()
        {
            SaveGapInPalette(OpenPaletteOnNewLevelMarkOnPlan(), "2"); // the mark gets a style of the drawing (gap 2)
            var output = RunWithForm("sibStyles\n", "StylesForm", form =>
            {
                var tree = Find<TreeView>(form, "treeView");
                Assert.Contains("Level mark on plan [Predefined]", tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Select(n => n.Text));
                // The name without [Predefined] is the drawing's own style, made by the palette
                // save.
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Single(n => n.Text == "Level mark on plan");
                SetGridValue(Find<PropertyGrid>(form, "propertyGrid"), "Gap", "3");
                Find<CheckBox>(form, "checkBox_ApplyToAll").Checked = true;
                Find<Button>(form, "button_Save").PerformClick();
            });
            // The part after the command line: what saving in the editor changed.
            var change = output.Split(new[] { "Command: sibStyles" }, StringSplitOptions.None)[1];
            Assert.Matches("changed \\w+ MLeader layer=0 class=LevelMarkOnPlan style=\"Level mark on plan\"", change);
            // Gap 3 widens the frame by 1 on each side of the gap 2 one: x 9 to 27.25 at y 6.
            Assert.Contains("line 9.000,6.000 27.250,6.000", change);
            Assert.True(File.Exists(Path.Combine(_dir, "UserProfile.xml")), "closing the editor saves the user profile");
        }

        [Fact]
        public void WblockAndInsertCarryTheDrawingStylesOfALevelMarkAndAChainLeader()
        {
            // the mark's style of its own (from the palette) edited in sibStyles to gap 3; with a chain leader, WBLOCK to a file
            SaveGapInPalette(OpenPaletteOnNewLevelMarkOnPlan(), "2");
            var mark = new Guid((string)LastEntity(_f.Host.Document.Database).GetXDataForApplication("Telrarex").AsArray()[3].Value);
            RunWithForm("sibStyles\n", "StylesForm", form =>
            {
                var tree = Find<TreeView>(form, "treeView");
                // Chosen by Style.Id, so the right node is taken even where names repeat.
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>())
                    .Single(n => n.Tag != null && ((Telrarex.Styles.Style)n.Tag.GetType().GetProperty("Style").GetValue(n.Tag)).Id == mark);
                SetGridValue(Find<PropertyGrid>(form, "propertyGrid"), "Gap", "3");
                Find<CheckBox>(form, "checkBox_ApplyToAll").Checked = true;
                Find<Button>(form, "button_Save").PerformClick();
            });
            var file = Path.Combine(_dir, "carried.dwg");
            _f.Host.RunScript("sibChainLeader\n30,0\n40,0\n\n50,10\n*cancel*\nWBLOCK\n15,6.5\n40,0\n\n0,0\n" + file + "\n");
            var space = (BlockTableRecord)_f.Host.Document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
            // In space order: used[0] is the mark, used[1] the chain leader, as the asserts below
            // expect.
            var used = space.Cast<ObjectId>().Select(id => (string)((Entity)id.GetObject(OpenMode.ForRead)).GetXDataForApplication("Telrarex").AsArray()[3].Value).ToList();
            ICollection<string> inFile;
            // An empty database without a document reads the file; using releases it.
            using (var saved = new Database(false, true)) { saved.ReadDwgFile(file, FileShare.Read, true, ""); inFile = StyleTests.DrawingStyles(saved).Keys; }
            Assert.All(used, g => Assert.Contains(g, inFile));

            // a new drawing that has a chain leader already: INSERT the file, EXPLODE it; each style kept once
            var exploded = _f.Run("sibChainLeader\n100,0\n110,0\n\n120,10\n*cancel*\nINSERT\n" + file + "\n200,100\nEXPLODE\nL\n")
                .Split(new[] { "Command: EXPLODE" }, StringSplitOptions.None)[1];
            // Any suffix but no bracket or quote: a drawing style, not [Predefined], keeping the
            // same Id.
            Assert.Matches("class=LevelMarkOnPlan style=\"Level mark on plan[^[\"]*\" \\{" + used[0] + "\\}", exploded); // named: the drawing has it
            // The frame 9,6–27.25,6 moved by the insertion point 200,100 from base 0,0.
            Assert.Contains("line 209.000,106.000 227.250,106.000", exploded);
            Assert.Contains("class=ChainLeader style=\"Chain leader [Predefined]\" {" + used[1] + "}", exploded);
            var db = _f.Host.Document.Database;
            // Even styles no entity uses arrive with the insert.
            Assert.All(inFile, g => Assert.Contains(g, StyleTests.DrawingStyles(db).Keys)); // the ones no entity uses too
            // Exactly one live Xrecord holds each used style's XML: the insert added no duplicate.
            Assert.All(used, g => Assert.Single(db.Objects.OfType<Xrecord>(), x => !x.IsErased && x.Data?.AsArray()[0].Value is string xml && xml.Contains("Id=\"" + g + "\"")));
        }

        [Fact]
        public void StylesEditorEditsAPredefinedStyleThroughItsClone()
        {
            string predefinedId = _oldDefaultStyle.GetType().GetProperty("Id").GetValue(_oldDefaultStyle).ToString();
            var output = RunWithForm("sibLevelMarkOnPlan\n10,10\nsibStyles\n", "StylesForm", form =>
            {
                var tree = Find<TreeView>(form, "treeView");
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).Single(n => n.Text == "Level mark on plan [Predefined]");
                var grid = Find<PropertyGrid>(form, "propertyGrid");
                SetGridValue(grid, "TextHeight", "5");
                // Cancel drops the unsaved 5: the grid's object is back at 3.5 before the value is
                // set again and saved.
                Find<Button>(Find<Control>(form, "propertyCtrl"), "button_Cancel").PerformClick();
                Assert.Equal(3.5, grid.SelectedObject.GetType().GetProperty("TextHeight").GetValue(grid.SelectedObject));
                SetGridValue(grid, "TextHeight", "5");
                Find<CheckBox>(form, "checkBox_ApplyToAll").Checked = true;
                Find<Button>(form, "button_Save").PerformClick();
            });
            // the mark is re-pointed to the edited style (its own Id); the predefined style stays, with its text height
            var change = output.Split(new[] { "Command: sibStyles" }, StringSplitOptions.None)[1];
            var edited = System.Text.RegularExpressions.Regex.Match(change, @"changed \w+ MLeader .*\{(.+)\}").Groups[1].Value;
            // The save made a new Id: the clone, not the predefined style.
            Assert.NotEqual(predefinedId, edited);
            Assert.Equal(3.5, _oldDefaultStyle.GetType().GetProperty("TextHeight").GetValue(_oldDefaultStyle));
            // The captured object is still the predefined style.
            Assert.Same(_oldDefaultStyle, Type.GetType("Telrarex.Styles.StyleManager, Telrarex", true).GetMethod("GetPredefinedStyle").Invoke(null, new object[] { Type.GetType("Telrarex.Entities.LevelMarkOnPlan, Telrarex", true) }));
            // A new mark takes the edited style as its default: its Id and text height 5.
            var mark = _f.Host.RunScript("sibLevelMarkOnPlan\n50,50\n");
            Assert.Contains("{" + edited + "}", mark);
            Assert.Contains("h=5.000", mark);
        }

        [Fact]
        public void OptionsFormSavesAChangedOptionToOptionsXml()
        {
            // Flipping the stored value lets the test hold whichever value it starts with.
            var old = (bool)OptionsType.GetProperty("ApplyToAllDrawings").GetValue(_options);
            RunWithForm("sibOptions\n", "OptionsForm", form =>
            {
                Assert.Equal(Path.Combine(_dir, "UserProfile.xml"), Find<TextBox>(form, "textBox_UserProfilePath").Text);
                Find<CheckBox>(form, "checkBox_ApplyToAllDrawings").Checked = !old;
                Find<Button>(form, "button_OK").PerformClick();
            });
            var file = Path.Combine(_dir, "SPDS Extension", "Options.xml");
            Assert.Contains("<ApplyToAllDrawings>" + !old + "</ApplyToAllDrawings>", File.ReadAllText(file));
            // A fresh instance, non-public constructor allowed, reads the file rather than the
            // singleton's memory.
            var readBack = Activator.CreateInstance(OptionsType, true);
            OptionsType.GetMethod("Load").Invoke(readBack, null);
            Assert.Equal(!old, OptionsType.GetProperty("ApplyToAllDrawings").GetValue(readBack));
        }
    }
}
