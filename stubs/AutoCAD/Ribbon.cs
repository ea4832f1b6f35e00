// Stand-in for AutoCAD's ribbon (Autodesk.Windows): a plain model of tabs, panels, items and tooltips, no WPF.
// AutoCAD builds it anew from the ribbon part of each loaded menu (a menu load, the RIBBON command, a WSCURRENT change):
//   <RibbonTab Id="..."><RibbonPanel><RibbonButton Command="...">
//     <ToolTip HelpSource="file" HelpTopic="..." ExpandedContent="file" ExpandedImage="file" .../></RibbonButton>
//   ...</RibbonPanel></RibbonTab>
// A tab's Id is "<menu group>.<Id>"; file names are kept as the menu gives them.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; private set; }
        internal static int Builds;
        internal static void Build()
        {
            var ribbon = new RibbonControl();
            foreach (var g in ((AcadApplicationObject)Application.AcadApplication).MenuGroups.Groups)
                foreach (var t in XDocument.Load(g.MenuFileName).Root.Elements("RibbonTab"))
                {
                    var tab = new RibbonTab { Id = g.Name + "." + (string)t.Attribute("Id") };
                    foreach (var p in t.Elements("RibbonPanel"))
                    {
                        var panel = new RibbonPanel();
                        foreach (var b in p.Elements("RibbonButton"))
                        {
                            var tt = b.Element("ToolTip");
                            var help = (string)tt?.Attribute("HelpSource");
                            panel.Source.Items.Add(new RibbonItem { ToolTip = tt == null ? null : new RibbonToolTip
                            {
                                HelpSource = help == null ? null : new Uri(help, UriKind.RelativeOrAbsolute),
                                ExpandedContent = (string)tt.Attribute("ExpandedContent"), ExpandedImage = (string)tt.Attribute("ExpandedImage"),
                            } });
                        }
                        tab.Panels.Add(panel);
                    }
                    ribbon.Tabs.Add(tab);
                }
            Ribbon = ribbon;
            Builds++;
        }
    }
    public class RibbonControl { public List<RibbonTab> Tabs { get; } = new List<RibbonTab>(); }
    public class RibbonTab
    {
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }
    public class RibbonPanel { public RibbonPanelSource Source { get; set; } = new RibbonPanelSource(); }
    public class RibbonPanelSource { public List<RibbonItem> Items { get; } = new List<RibbonItem>(); }
    public class RibbonItem { public object ToolTip { get; set; } }
    public class RibbonToolTip
    {
        public Uri HelpSource { get; set; }
        /// <summary>The extended tooltip's file.</summary>
        public string ExpandedContent { get; set; }
        /// <summary>The extended tooltip's image file.</summary>
        public string ExpandedImage { get; set; }
    }
}
