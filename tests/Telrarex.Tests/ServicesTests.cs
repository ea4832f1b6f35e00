/*
 * Drives the plug-in through the shared host by feeding command scripts and checking the printed
 * command log, then looks into the drawing database, a saved DWG, the Mono registry store and the
 * user customization file. Handles pulls entity handles out of that log, so a test can check that
 * successive commands report the same entities. RunHost starts a separate host process with its
 * own configuration folder for the registration test. RunWithHelpViewer points Mono's help viewer
 * at a temporary script that records the arguments it is given. Tests in the "host" collection
 * share one session, so settings that a test changes are put back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Win32;
using Xunit;

namespace Telrarex.Tests
{
    /// <summary>Load, save and the host services: proxies, menu, support paths, registry, help.</summary>
    [Collection("host")]
    public class ServicesTests
    {
        readonly HostFixture _f;
        public ServicesTests(HostFixture f) { _f = f; }
        /// <summary>
        /// The output folder without a trailing separator, so tests can append backslash-joined
        /// parts such as Bin + @"\Help" and compare the result with what the host prints.
        /// </summary>
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        /// <summary>
        /// Returns the hex handles, in log order, from lines of the form two spaces, verb, handle,
        /// type, space. For example, "  added 1A MLeader layer=0" with verb "added" and type
        /// "MLeader" gives "1A". The type can be a longer prefix such as "MLeader layer=0
        /// class=LevelMarkOnPlan" to match more of the line.
        /// </summary>
        static string[] Handles(string output, string verb, string type) =>
            Regex.Matches(output, "  " + verb + " ([0-9A-F]+) " + type + " ").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void WrapAllThenUnwrapAllSwapsTheSpdsEntitiesToProxiesAndBack()
        {
            // Splitting on the two command echoes gives parts[0] for the placements, parts[1] for
            // the wrap and parts[2] for the unwrap.
            var output = _f.Run("sibLevelMarkOnPlan\n10,10\nsibLevelMarkOnPlan\n30,10\nsibWrapAll\nsibUnWrapAll\n");
            var parts = output.Split(new[] { "Command: sibWrapAll", "Command: sibUnWrapAll" }, StringSplitOptions.None);
            var added = Handles(parts[0], "added", "MLeader");
            Assert.Equal(2, added.Length);
            Assert.Contains("\nOK\n", parts[1]);
            // Comparing whole arrays checks count and order, so each added mark must turn into a
            // proxy under its own handle.
            Assert.Equal(added, Handles(parts[1], "changed", "ProxyEnt"));
            // The proxy's graphics still print the mark's text beside the second picked point.
            Assert.Contains("text \"0,000\" at 32.000,9.000", parts[1]);
            Assert.Contains("\nOK\n", parts[2]);
            // Unwrapping restores each MLeader with its class, again under the handles it was
            // added with.
            Assert.Equal(added, Handles(parts[2], "changed", "MLeader layer=0 class=LevelMarkOnPlan"));

            var db = _f.Host.Document.Database;
            var blocks = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            // Every block record is walked, model space included, so that no proxy is left
            // anywhere.
            foreach (ObjectId b in blocks)
                foreach (ObjectId id in (BlockTableRecord)b.GetObject(OpenMode.ForRead))
                    Assert.IsNotType<SpdsExtProxy.ProxyEnt>(id.GetObject(OpenMode.ForRead));
            // After unwrapping, no block table record may still carry "Telrarex" xdata.
            Assert.DoesNotContain(blocks.Cast<ObjectId>(), b => ((BlockTableRecord)b.GetObject(OpenMode.ForRead)).GetXDataForApplication("Telrarex") != null);
        }

        [Fact]
        public void SaveWithProxyGraphicsWritesProxiesAndOpeningUnwrapsThem()
        {
            // The option is reached by reflection from the plug-in assembly. The test turns it on
            // only for itself and resets it in finally, because the host session is shared.
            var options = Type.GetType("Telrarex.Common.UserOptions, Telrarex");
            var instance = options.GetProperty("Instance").GetValue(null);
            var save = options.GetProperty("SaveProxyGraphics");
            // A unique name keeps repeated runs from colliding on the same temp file.
            var file = Path.Combine(Path.GetTempPath(), "telrarex-proxy-" + Guid.NewGuid().ToString("N") + ".dwg");
            save.SetValue(instance, true);
            try
            {
                var output = _f.Run("sibLevelMarkOnPlan\n10,10\nSAVEAS\n" + file + "\n");
                // Only the log from SAVEAS onward is checked, so the placement's own lines don't
                // count.
                var saved = output.Substring(output.IndexOf("Command: SAVEAS"));
                Assert.Contains("Starting SPDSExt automatic proxy wrapping on save", saved);
                // The wrapping on save must not appear as changes to the drawing's entities.
                Assert.DoesNotContain("  changed", saved);
                // The saved file is searched as text for the proxy class, the proxy block's name
                // and the wrapped entity's class.
                var text = File.ReadAllText(file);
                Assert.Contains(" SpdsExtProxy.ProxyEnt ", text);
                Assert.Contains("\"SPDSExt proxy block\"", text);
                Assert.Contains("\"LevelMarkOnPlan\"", text);

                // opening it unwraps the proxies again
                _f.Host.RunScript("OPEN\n" + file + "\n");
                // This lists the current space of the drawing that OPEN made current.
                var ms = (BlockTableRecord)_f.Host.Document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
                var opened = ms.Cast<ObjectId>().Select(id => (Entity)id.GetObject(OpenMode.ForRead)).ToList();
                Assert.DoesNotContain(opened, e => e is SpdsExtProxy.ProxyEnt);
                Assert.Contains(opened, e => e is MLeader && AcadHost.Host.Describe(e).Contains("class=LevelMarkOnPlan"));
            }
            finally { save.SetValue(instance, false); File.Delete(file); }
        }

        /// <summary>Runs the host program on the script, its user settings (the main customization file) in <paramref name="config"/>.</summary>
        static string RunHost(string config, string script)
        {
            // The host executable runs under mono from the output folder, with stdin and stdout
            // redirected so the script goes in and the whole log comes back.
            var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "AcadHost.exe") + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false, WorkingDirectory = Bin,
            };
            // The child gets its own configuration folder, which holds the main customization file
            // at AcadHost/acad.cuix.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
            using (var p = System.Diagnostics.Process.Start(start))
            {
                p.StandardInput.Write(script);
                // Closing stdin ends the script so the host can finish. ReadToEnd returns once the
                // child closes its output, and the 60-second wait makes a hung process fail the
                // test.
                p.StandardInput.Close();
                var output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void RegisterThenUnregisterWritesAndRemovesTheDemandLoadKeyAndTheMenu()
        {
            // Mono keeps HKLM under MONO_REGISTRY_PATH (default /etc/mono/registry): a folder of the test's own
            var store = Path.Combine(Path.GetTempPath(), "telrarex-registry");
            // Set in this process so that Registry.LocalMachine here reads the same store, and so
            // that host processes started afterwards inherit it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
            var key = HostApplicationServices.Current.RegistryProductRootKey + @"\Applications\Autodesk SPDS Extension";
            // A fresh folder per run, so the first session starts without a main customization
            // file.
            var config = Path.Combine(Path.GetTempPath(), "telrarex-menu-" + Guid.NewGuid().ToString("N"));

            // a new main customization file: the plug-in loads its menu, which the file then lists
            var output = RunHost(config, "sibRegister\n");
            // The log is matched exactly: the plug-in loads with 42 commands, then loads its .cuix
            // from Bin\UI\EN and adds the SPDS menu.
            Assert.Contains("Loaded Telrarex.dll: 42 commands\n" + Bin + @"\UI\EN\SPDS Extension.cuix" +
                            "\nMenu group SPDS_EXTENSION loaded from SPDS Extension.cuix\nMenu SPDS added to the menu bar\n", output);
            Assert.Contains("SPDS Extension successfully registered.", output);
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                Assert.NotNull(k);
                // The expected values are boxed ints, so MANAGED and LOADCTRLS must come back as
                // DWORD values.
                Assert.Equal(Path.Combine(Bin, "Telrarex.dll"), (string)k.GetValue("LOADER"));
                Assert.Equal(1, k.GetValue("MANAGED"));
                Assert.Equal(2, k.GetValue("LOADCTRLS"));
            }

            // the next session starts with the listed menu; LoadCUI finds it loaded; sibUnregister unloads it
            output = RunHost(config, "sibUnregister\nsibUnregister\n");
            // StartsWith fixes the whole order. The listed menu loads before the plug-in
            // initializes and the ribbon is built. Unregistering then deletes the key and unloads
            // the menu group through CUIUNLOAD.
            Assert.StartsWith("Menu group SPDS_EXTENSION loaded from SPDS Extension.cuix\nMenu SPDS added to the menu bar\nSPDS Extension loaded.\n" +
                              "Initialize ran: Telrarex.TelrarexApp\nLoaded Telrarex.dll: 42 commands\nRibbon tab SPDS_EXTENSION.ID_TabSPDS: 33 items, tooltips name " + Bin + @"\Help\SPDSExtension.chm" +
                              "\nCommand: sibUnregister\nSPDS Extension successfully unregistered.\n" +
                              "Command: CUIUNLOAD\nEnter name of customization group to unload: SPDS_EXTENSION\nMenu SPDS removed from the menu bar\nMenu group SPDS_EXTENSION unloaded\n" +
                              "Command: sibUnregister\nSPDS Extension is not registered.", output);
            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
            // The main customization file must no longer reference the plug-in's partial menu.
            Assert.DoesNotContain("<PartialCui", File.ReadAllText(Path.Combine(config, "AcadHost", "acad.cuix")));
            Directory.Delete(config, true);
        }

        /// <summary>Runs the script with MONO_HELP_VIEWER naming a script that keeps its arguments (Mono's Help.ShowHelp
        /// starts that program with "&lt;chm&gt;::/&lt;topic&gt;"); returns the print-out and those arguments.</summary>
        (string output, string args) RunWithHelpViewer(string script)
        {
            // A unique folder per call holds the viewer script and the file it writes.
            var dir = Path.Combine(Path.GetTempPath(), "telrarex-help-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var viewer = Path.Combine(dir, "viewer.sh");
            var argsFile = Path.Combine(dir, "args");
            // The script writes to a .tmp file and renames it, so the polling loop never reads a
            // half-written args file. printf '%s' "$@" joins the arguments with no separator.
            File.WriteAllText(viewer, "#!/bin/sh\nprintf '%s' \"$@\" > \"" + argsFile + ".tmp\" && mv \"" + argsFile + ".tmp\" \"" + argsFile + "\"\n");
            // Waiting for chmod makes sure the script is executable before any help call starts
            // it.
            System.Diagnostics.Process.Start("chmod", "+x \"" + viewer + "\"").WaitForExit();
            // The previous value is restored in finally because the host process is shared with
            // other tests.
            var old = Environment.GetEnvironmentVariable("MONO_HELP_VIEWER");
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            try
            {
                var output = _f.Run(script);
                // The viewer may run after the command returns, so this polls up to 100 × 100 ms =
                // 10 s. If the file never appears, ReadAllText throws and the test fails.
                for (int i = 0; i < 100 && !File.Exists(argsFile); i++) Thread.Sleep(100);
                return (output, File.ReadAllText(argsFile));
            }
            finally { Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", old); Directory.Delete(dir, true); }
        }
        static readonly string Chm = Path.Combine(Bin, "Help", "SPDSExtension.chm");

        [Fact]
        public void HelpHandsTheChmAndItsTopicToTheHelpViewer()
        {
            // The topic keeps its ".htm" and uses a backslash inside the CHM path.
            Assert.Equal(Chm + @"::/Html\Introduction.htm", RunWithHelpViewer("sibHelp\n").args);
            Assert.True(File.Exists(Chm));
        }

        [Fact]
        public void F1AtAPromptOpensTheCommandsHelpTopicThenAsksAgain()
        {
            // F1 typed at the point prompt opens help and the same prompt repeats, so the points
            // that follow still reach the command.
            var (output, args) = RunWithHelpViewer("sibChainLeader\nF1\n0,0\n10,0\n\n20,10\n");
            Assert.Equal(Chm + @"::/Html\Chain Leader", args);
            // The host echoes the help call, then shows the prompt again with the next input.
            Assert.Contains("Pick connection points or [Undo]: F1\nHelp: " + Chm + @", topic Html\Chain Leader" + "\nPick connection points or [Undo]: 0,0\n", output);
            Assert.Matches("added [0-9A-F]+ MLeader layer=0 class=ChainLeader", output);
            // Code page 28591 (ISO-8859-1) maps each byte to one char, so the binary CHM can be
            // searched as text for the page that the topic resolves to.
            Assert.Contains("/Html/Chain Leader.htm", File.ReadAllText(Chm, System.Text.Encoding.GetEncoding(28591)));
        }

        [Fact]
        public void LoadJoinsTheMenuTheSupportPathsAndTheGridContextMenu()
        {
            // LoadOutput is the fixture's log from loading the plug-in at start-up.
            Assert.Contains("Menu group SPDS_EXTENSION loaded from SPDS Extension.cuix", _f.LoadOutput);
            var app = (AcadApplicationObject)Application.AcadApplication;
            var group = app.MenuGroups.Groups.Single(g => g.Name == "SPDS_EXTENSION");
            // The group's first menu must hold the grid command's macro.
            Assert.Contains("^C^C_sibOrthogonalGridPlan", group.Menus.Item(0).Items);
            Assert.Contains(Application.MenuBarItems, m => m.Name == "SPDS");

            // SupportPath is separated by semicolons; the Help and Support folders under Bin must
            // each be one of its entries.
            var support = ((AcadPreferences)Application.Preferences).Files.SupportPath.Split(';');
            Assert.Contains(Bin + @"\Help", support);
            Assert.Contains(Bin + @"\Support", support);

            // right-click on the grid: its item runs sibOGPEdit on it (axis 3 follows axis 2 to 9000); a circle has no SPDS item
            var runs = _f.Run("sibOrthogonalGridPlan\n0,0\n3\n6000\n2\n5000\nRIGHTCLICK\nL\nEdit orthogonal grid plan\nV\n1\n01\n3000\n" +
                              "CIRCLE\n50000,0\n100\nRIGHTCLICK\nL\n").Split(new[] { "Command: " }, StringSplitOptions.None);
            Assert.Contains("item: Edit orthogonal grid plan", runs[2]);
            Assert.StartsWith("sibOGPEdit", runs[3]);
            Assert.Contains("line 9000.000,5005.000 9000.000,-20.000", runs[3]);
            Assert.Contains("no plug-in items", runs[5]);
            Assert.DoesNotContain("item:", runs[5]);
        }

        [Fact]
        public void RibbonTabTooltipsNameTheHelpBesideThePlugInAfterEachRebuild()
        {
            // The exact line expected at load and after every ribbon rebuild.
            var line = "Ribbon tab SPDS_EXTENSION.ID_TabSPDS: 33 items, tooltips name " + Bin + @"\Help\SPDSExtension.chm" + "\n";
            Assert.Contains(line, _f.LoadOutput);
            var output = _f.Run("RIBBON\nSETVAR\nWSCURRENT\n3D Modeling\nSETVAR\nWSCURRENT\nDrafting & Annotation\n");
            // RIBBON and the two workspace switches each rebuild the ribbon, so this run's log
            // must hold the line three times.
            Assert.Equal(3, Regex.Matches(output, Regex.Escape(line)).Count);
            Assert.True(File.Exists(Path.Combine(Bin, "Help", "SPDSExtension.chm")));
        }

        [Fact]
        public void NotImplementedYetShowsTheHostAlert()
        {
            // The command must surface through the host's alert output.
            Assert.Contains("[Alert] This command is not implemented yet.", _f.Run("sibNotImplementedYet\n"));
        }
    }
}
