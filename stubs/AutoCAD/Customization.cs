// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Customization). A menu file here is plain XML:
//   <CustomizationSection MenuGroup="NAME"><PartialCui File="path"/>...<PopMenu Name="...">
//     <MenuItem Name="..." Command="..."/>...</PopMenu></CustomizationSection>
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationSection
    {
        public CustomizationSection(string fileName) : this(fileName, true) { }
        public CustomizationSection(string fileName, bool isMainFile)
        {
            // The file is read as plain XML here. AutoCAD's CustomizationSection loads a CUIX
            // package instead.
            var x = XDocument.Load(HostFiles.Resolve(fileName)).Root;
            MenuGroupName = (string)x.Attribute("MenuGroup");
            PartialCuiFiles = new PartialCuiFileCollection();
            PartialCuiFiles.AddRange(x.Elements("PartialCui").Select(e => (string)e.Attribute("File")));
        }
        public string MenuGroupName { get; }
        public PartialCuiFileCollection PartialCuiFiles { get; }

        internal static AcadMenuGroup ReadMenuFile(string fileName)
        {
            var x = XDocument.Load(fileName).Root;
            var g = new AcadMenuGroup { Name = (string)x.Attribute("MenuGroup"), MenuFileName = fileName };
            foreach (var pm in x.Elements("PopMenu"))
            {
                var m = new AcadPopupMenu { Name = (string)pm.Attribute("Name") };
                m.Items.AddRange(pm.Elements("MenuItem").Select(i => (string)i.Attribute("Command")));
                g.Menus.List.Add(m);
            }
            return g;
        }
    }
    public class PartialCuiFileCollection : List<string> { }
}
