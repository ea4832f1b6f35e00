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
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');

        static string[] Handles(string output, string verb, string type) =>
            Regex.Matches(output, "  " + verb + " ([0-9A-F]+) " + type + " ").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

        [Fact]
        public void WrapAllThenUnwrapAllSwapsTheSpdsEntitiesToProxiesAndBack()
        {
            var output = _f.Run("sibLevelMarkOnPlan\n10,10\nsibLevelMarkOnPlan\n30,10\nsibWrapAll\nsibUnWrapAll\n");
            var parts = output.Split(new[] { "Command: sibWrapAll", "Command: sibUnWrapAll" }, StringSplitOptions.None);
            var added = Handles(parts[0], "added", "MLeader");
            Assert.Equal(2, added.Length);
            Assert.Contains("\nOK\n", parts[1]);
            Assert.Equal(added, Handles(parts[1], "changed", "ProxyEnt"));
            Assert.Contains("text \"0,000\" at 31.500,9.500", parts[1]);
            Assert.Contains("\nOK\n", parts[2]);
            Assert.Equal(added, Handles(parts[2], "changed", "MLeader layer=0 class=LevelMarkOnPlan"));

            var db = _f.Host.Document.Database;
            var blocks = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
            foreach (ObjectId b in blocks)
                foreach (ObjectId id in (BlockTableRecord)b.GetObject(OpenMode.ForRead))
                    Assert.IsNotType<SpdsExtProxy.ProxyEnt>(id.GetObject(OpenMode.ForRead));
            Assert.DoesNotContain(blocks.Cast<ObjectId>(), b => ((BlockTableRecord)b.GetObject(OpenMode.ForRead)).GetXDataForApplication("Telrarex") != null);
        }

        [Fact]
        public void SaveWithProxyGraphicsWritesProxiesAndOpeningUnwrapsThem()
        {
            var options = Type.GetType("Telrarex.Common.UserOptions, Telrarex");
            var instance = options.GetProperty("Instance").GetValue(null);
            var save = options.GetProperty("SaveProxyGraphics");
            var file = Path.Combine(Path.GetTempPath(), "telrarex-proxy-" + Guid.NewGuid().ToString("N") + ".dwg");
            save.SetValue(instance, true);
            try
            {
                var output = _f.Run("sibLevelMarkOnPlan\n10,10\nSAVEAS\n" + file + "\n");
                var saved = output.Substring(output.IndexOf("Command: SAVEAS"));
                Assert.Contains("Starting SPDSExt automatic proxy wrapping on save", saved);
                Assert.DoesNotContain("  changed", saved);
                var text = File.ReadAllText(file);
                Assert.Contains(" SpdsExtProxy.ProxyEnt ", text);
                Assert.Contains("\"SPDSExt proxy block\"", text);
                Assert.Contains("\"LevelMarkOnPlan\"", text);

                // opening it unwraps the proxies again
                _f.Host.RunScript("OPEN\n" + file + "\n");
                var ms = (BlockTableRecord)_f.Host.Document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead);
                var opened = ms.Cast<ObjectId>().Select(id => (Entity)id.GetObject(OpenMode.ForRead)).ToList();
                Assert.DoesNotContain(opened, e => e is SpdsExtProxy.ProxyEnt);
                Assert.Contains(opened, e => e is MLeader && AcadHost.Host.Describe(e).Contains("class=LevelMarkOnPlan"));
            }
            finally { save.SetValue(instance, false); File.Delete(file); }
        }

        [Fact]
        public void RegisterThenUnregisterWritesAndRemovesTheDemandLoadKey()
        {
            // Mono keeps HKLM under MONO_REGISTRY_PATH (default /etc/mono/registry): a folder of the test's own
            var store = Path.Combine(Path.GetTempPath(), "telrarex-registry");
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", store);
            var key = HostApplicationServices.Current.RegistryProductRootKey + @"\Applications\Autodesk SPDS Extension";

            var output = _f.Run("sibRegister\n");
            Assert.Contains("SPDS Extension successfully registered.", output);
            using (var k = Registry.LocalMachine.OpenSubKey(key))
            {
                Assert.NotNull(k);
                Assert.Equal(Path.Combine(Bin, "Telrarex.dll"), (string)k.GetValue("LOADER"));
                Assert.Equal(1, k.GetValue("MANAGED"));
                Assert.Equal(2, k.GetValue("LOADCTRLS"));
            }

            output = _f.Run("sibUnregister\nsibUnregister\n");
            Assert.Contains("SPDS Extension successfully unregistered.", output);
            Assert.Contains("SPDS Extension is not registered.", output);
            Assert.Null(Registry.LocalMachine.OpenSubKey(key));
        }

        [Fact]
        public void HelpHandsTheChmAndItsTopicToTheHelpViewer()
        {
            // Mono's Help.ShowHelp starts the program MONO_HELP_VIEWER names with "<chm>::/<topic>"
            var dir = Path.Combine(Path.GetTempPath(), "telrarex-help-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var viewer = Path.Combine(dir, "viewer.sh");
            var args = Path.Combine(dir, "args");
            File.WriteAllText(viewer, "#!/bin/sh\nprintf '%s' \"$@\" > \"" + args + ".tmp\" && mv \"" + args + ".tmp\" \"" + args + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + viewer + "\"").WaitForExit();
            var old = Environment.GetEnvironmentVariable("MONO_HELP_VIEWER");
            Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", viewer);
            try
            {
                _f.Run("sibHelp\n");
                for (int i = 0; i < 100 && !File.Exists(args); i++) Thread.Sleep(100);
                var chm = Path.Combine(Bin, "Help", "SPDSExtension.chm");
                Assert.Equal(chm + @"::/Html\Introduction.htm", File.ReadAllText(args));
                Assert.True(File.Exists(chm));
            }
            finally { Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", old); Directory.Delete(dir, true); }
        }

        [Fact]
        public void LoadJoinsTheMenuTheSupportPathsAndTheGridContextMenu()
        {
            Assert.Contains("Menu group SPDS_EXTENSION loaded from SPDS Extension.cuix", _f.LoadOutput);
            var app = (AcadApplicationObject)Application.AcadApplication;
            var group = app.MenuGroups.Groups.Single(g => g.Name == "SPDS_EXTENSION");
            Assert.Contains("^C^C_sibOrthogonalGridPlan", group.Menus.Item(0).Items);
            Assert.Contains(Application.MenuBarItems, m => m.Name == "SPDS");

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
        public void NotImplementedYetShowsTheHostAlert()
        {
            Assert.Contains("[Alert] This command is not implemented yet.", _f.Run("sibNotImplementedYet\n"));
        }
    }
}
