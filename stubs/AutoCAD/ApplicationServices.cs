// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.ApplicationServices, .Windows, .Internal, .Customization):
// one active document, system variables, the events the plug-in subscribes to, dialogs and palettes as WinForms windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class CommandEventArgs : EventArgs { public CommandEventArgs(string name) { GlobalCommandName = name; } public string GlobalCommandName { get; } }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);
    public class DocumentCollectionEventArgs : EventArgs { public DocumentCollectionEventArgs(Document d) { Document = d; } public Document Document { get; } }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public class DocumentLockModeWillChangeEventArgs : EventArgs
    {
        public Document Document { get; }
        public string GlobalCommandName { get; }
    }
    public class SystemVariableChangedEventArgs : EventArgs { public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; } public string Name { get; } public bool Changed { get; } }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
    public enum DocumentLockMode { NotLocked = 0, Write = 4 }

    /// <summary>
    /// LockDocument returns this object, which takes no lock and whose Dispose does nothing, so
    /// code in this stub runs the same whether or not it locks the document; in AutoCAD, changing a
    /// drawing from outside a command context without holding the lock throws.
    /// </summary>
    public sealed class DocumentLock : IDisposable { public void Dispose() { } }

    public class Document
    {
        internal Document(Database db, string name) { Database = db; Name = name; Editor = new Editor(this); }
        public Database Database { get; internal set; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public Autodesk.AutoCAD.DatabaseServices.TransactionManager TransactionManager => Database.TransactionManager;
        public string CommandInProgress { get; internal set; } = "";
        public DocumentLock LockDocument() => new DocumentLock();
        /// <summary>
        /// The mode and command-name arguments are ignored in this stub. AutoCAD uses them to
        /// choose the kind of lock and to name the command in lock events.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode mode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock();
        /// <summary>Queues the string as typed input, run once the current command ends.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) => HostInput.Send(command);

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event EventHandler ImpliedSelectionChanged;
        internal void RaiseCommandWillStart(string n) { CommandInProgress = n; CommandWillStart?.Invoke(this, new CommandEventArgs(n)); }
        internal void RaiseCommandEnded(string n) { CommandEnded?.Invoke(this, new CommandEventArgs(n)); CommandInProgress = ""; }
        internal void RaiseCommandCancelled(string n) { CommandCancelled?.Invoke(this, new CommandEventArgs(n)); CommandInProgress = ""; }
        internal void RaiseCommandFailed(string n) { CommandFailed?.Invoke(this, new CommandEventArgs(n)); CommandInProgress = ""; }
        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> _docs = new List<Document>();
        public Document MdiActiveDocument { get; internal set; }
        public int Count => _docs.Count;
        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public IEnumerator GetEnumerator() => _docs.GetEnumerator();
        /// <summary>Makes a new drawing the active document, raising the events AutoCAD raises.</summary>
        internal Document Add(Database db, string name)
        {
            var d = new Document(db, name);
            _docs.Add(d);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(d));
            MdiActiveDocument = d;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(d));
            return d;
        }
        internal void Close(Document d)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(d));
            _docs.Remove(d);
            if (MdiActiveDocument == d) MdiActiveDocument = _docs.LastOrDefault();
            d.Database.Dispose();
        }
    }

    /// <summary>The COM-style application object (AcadApplication): menu groups and the menu bar.</summary>
    public class AcadApplicationObject
    {
        public AcadMenuGroups MenuGroups { get; } = new AcadMenuGroups();
        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
    }
    public class AcadMenuGroups
    {
        internal readonly List<AcadMenuGroup> Groups = new List<AcadMenuGroup>();
        /// <summary>The main customization file MENUNAME names (less ".cuix"), kept in the user's settings as AutoCAD keeps it:
        /// its partial list holds the menu groups loaded, and they load again when the next session starts.</summary>
        internal static readonly string MainFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AcadHost", "acad.cuix");
        public int Count => Groups.Count;
        /// <summary>Loads a menu file: its menu group name and pop-up menus are read from the file; it joins the main file's partial list.</summary>
        public AcadMenuGroup Load(string menuFileName, object baseMenu)
        {
            var g = Customization.CustomizationSection.ReadMenuFile(HostFiles.Resolve(menuFileName));
            Groups.Add(g);
            global::Autodesk.Windows.ComponentManager.Build();
            SaveMainFile();
            HostOutput.Line("Menu group " + g.Name + " loaded from " + Path.GetFileName(menuFileName));
            return g;
        }
        /// <summary>The session starts: the partial menus the main file lists load, their pop-up menus on the menu bar.</summary>
        internal void LoadMainFile()
        {
            if (!File.Exists(MainFile)) { SaveMainFile(); return; }
            foreach (var f in new Customization.CustomizationSection(MainFile).PartialCuiFiles.Where(File.Exists))
                foreach (var m in Load(f, null).Menus.List) m.InsertInMenuBar(Application.MenuBarItems.Count);
        }
        /// <summary>CUIUNLOAD: the group and its pop-up menus go, and it leaves the main file's partial list.</summary>
        internal bool Unload(string name)
        {
            var g = Groups.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (g == null) return false;
            Groups.Remove(g);
            global::Autodesk.Windows.ComponentManager.Build();
            SaveMainFile();
            foreach (var m in g.Menus.List) if (Application.MenuBarItems.Remove(m)) HostOutput.Line("Menu " + m.Name + " removed from the menu bar");
            HostOutput.Line("Menu group " + g.Name + " unloaded");
            return true;
        }
        void SaveMainFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MainFile));
            new System.Xml.Linq.XElement("CustomizationSection", new System.Xml.Linq.XAttribute("MenuGroup", "ACAD"),
                Groups.Select(g => new System.Xml.Linq.XElement("PartialCui", new System.Xml.Linq.XAttribute("File", g.MenuFileName)))).Save(MainFile);
        }
    }
    public class AcadMenuGroup
    {
        public string Name { get; internal set; }
        public string MenuFileName { get; internal set; }
        public AcadPopupMenus Menus { get; } = new AcadPopupMenus();
    }
    public class AcadPopupMenus
    {
        internal readonly List<AcadPopupMenu> List = new List<AcadPopupMenu>();
        public int Count => List.Count;
        public AcadPopupMenu Item(object index) => index is int i ? List[i] : List.First(m => m.Name == (string)index);
    }
    public class AcadPopupMenu
    {
        public string Name { get; internal set; }
        public List<string> Items { get; } = new List<string>();
        public void InsertInMenuBar(object index) { Application.MenuBarItems.Insert(Math.Min((int)index, Application.MenuBarItems.Count), this); HostOutput.Write("Menu " + Name + " added to the menu bar\n"); }
    }
    public class AcadMenuBar { public int Count => Application.MenuBarItems.Count; }

    /// <summary>The COM-style preferences object: Files.SupportPath.</summary>
    public class AcadPreferences { public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles(); }
    public class AcadPreferencesFiles { public string SupportPath { get => HostFiles.SupportPath; set => HostFiles.SupportPath = value; } }

    public static class Application
    {
        static readonly Dictionary<string, object> _sysvars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            { "MENUNAME", Path.ChangeExtension(AcadMenuGroups.MainFile, null) }, { "ANNOALLVISIBLE", (short)1 }, { "VPMAXIMIZEDSTATE", (short)0 }, { "WSCURRENT", "Drafting & Annotation" },
            { "CMDNAMES", "" }, { "INSUNITS", (short)UnitsValue.Millimeters }, { "CELTYPE", "ByLayer" }, { "CLAYER", "0" }, { "OSMODE", (short)0 },
        };
        internal static readonly List<AcadPopupMenu> MenuBarItems = new List<AcadPopupMenu>();
        internal static readonly List<(RXClass cls, Windows.ContextMenuExtension menu)> ContextMenus = new List<(RXClass, Windows.ContextMenuExtension)>();
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static object AcadApplication { get; } = new AcadApplicationObject();
        public static object Preferences { get; } = new AcadPreferences();
        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        public static object GetSystemVariable(string name)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            if (db != null)
                switch (name.ToUpperInvariant())
                {
                    case "CELTYPE": return (db.Celtype.Obj as SymbolTableRecord)?.Name ?? "ByLayer";
                    case "CLAYER": return (db.Clayer.Obj as SymbolTableRecord)?.Name ?? "0";
                    case "INSUNITS": return (short)db.Insunits;
                    case "CANNOSCALE": return db.Cannoscale?.Name;
                    case "CTAB": return LayoutManager.Current.CurrentLayout;
                    case "ORTHOMODE": return (short)(db.Orthomode ? 1 : 0);
                }
            if (_sysvars.TryGetValue(name, out var v)) return v;
            throw new Runtime.Exception(ErrorStatus.InvalidInput, name);
        }
        /// <summary>Sets a variable as SETVAR does: CANNOSCALE by a scale's name in the drawing's list, CTAB by a layout's name.</summary>
        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument.Database;
            var old = GetSystemVariable(name);
            switch (name.ToUpperInvariant())
            {
                case "CANNOSCALE": db.Cannoscale = db.ObjectContextManager.Scales.GetContext((string)value) as AnnotationScale ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "no scale " + value + " in the drawing's list"); break;
                case "CTAB": LayoutManager.Current.CurrentLayout = (string)value; break;
                case "CELTYPE": db.Celtype = ((LinetypeTable)db.LinetypeTableId.Obj)[(string)value]; break;
                case "CLAYER": db.Clayer = ((LayerTable)db.LayerTableId.Obj)[(string)value]; break;
                case "INSUNITS": db.Insunits = (UnitsValue)(short)value; break;
                case "ORTHOMODE": db.Orthomode = (short)value != 0; break;
                case "WSCURRENT": _sysvars[name] = value; global::Autodesk.Windows.ComponentManager.Build(); break; // a new workspace rebuilds the ribbon
                default: _sysvars[name] = value; break;
            }
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name.ToUpperInvariant(), !Equals(old, GetSystemVariable(name))));
        }
        /// <summary>
        /// In this stub the message goes to the command-line writer with an "[Alert]" prefix, and
        /// nothing waits for the user. AutoCAD shows a modal message box that must be closed before
        /// the calling code continues.
        /// </summary>
        public static void ShowAlertDialog(string message) => HostOutput.Write("[Alert] " + message + "\n");
        public static void AddObjectContextMenuExtension(RXClass runtimeClass, Windows.ContextMenuExtension menuExtension) => ContextMenus.Add((runtimeClass, menuExtension));
        public static void RemoveObjectContextMenuExtension(RXClass runtimeClass, Windows.ContextMenuExtension menuExtension) => ContextMenus.RemoveAll(c => c.cls == runtimeClass && c.menu == menuExtension);
    }

    /// <summary>Where the stand-in writes what AutoCAD shows on its command line.</summary>
    internal static class HostOutput
    {
        internal static TextWriter Writer = Console.Out;
        static bool _open;
        internal static void Write(string s) { Writer.Write(s); if (!string.IsNullOrEmpty(s)) _open = !s.EndsWith("\n"); }
        /// <summary>A line of the host's own, begun on a new line.</summary>
        internal static void Line(string s) => Write((_open ? "\n" : "") + s + "\n");
    }

    /// <summary>The typed input: lines queued by SendStringToExecute come first, then the host's reader.</summary>
    internal static class HostInput
    {
        internal static TextReader Reader = Console.In;
        internal static readonly LinkedList<string> Pending = new LinkedList<string>();
        /// <summary>What F1 typed at a command's prompt does (the host opens the command's help).</summary>
        internal static Action Help;
        static (TextReader reader, System.Threading.Tasks.Task<string> line) _waiting;
        internal static string ReadLine()
        {
            if (Pending.Count > 0) { var s = Pending.First.Value; Pending.RemoveFirst(); return s; }
            if (System.Windows.Forms.Application.OpenForms.Count == 0 && _waiting.line == null) return Reader.ReadLine();
            // a palette is open: keep its window painted and working while the next line is awaited
            var reader = Reader;
            if (_waiting.reader != reader || _waiting.line == null) _waiting = (reader, System.Threading.Tasks.Task.Run(() => reader.ReadLine()));
            while (!_waiting.line.Wait(20)) System.Windows.Forms.Application.DoEvents();
            var line = _waiting.line.Result;
            _waiting = default;
            return line;
        }
        /// <summary>Each space or newline of a sent string is an Enter, as on AutoCAD's command line.</summary>
        internal static void Send(string command)
        {
            // a parenthesised (AutoLISP) expression is one line, its spaces included
            var parts = new List<string> { "" }; int depth = 0;
            foreach (var c in command.Replace("\r", ""))
                if ((c == ' ' || c == '\n') && depth <= 0) parts.Add("");
                else { depth += c == '(' ? 1 : c == ')' ? -1 : 0; parts[parts.Count - 1] += c; }
            // a trailing separator ends the last token; it is not an extra Enter
            int n = parts.Count; if (n > 0 && parts[n - 1] == "") n--;
            var node = Pending.First;
            for (int i = 0; i < n; i++) { if (node == null) Pending.AddLast(parts[i]); else Pending.AddBefore(node, parts[i]); }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core { internal static class Marker { } }

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>A palette set shown as a plain window holding its palettes' controls in tabs.</summary>
    public class PaletteSet : IDisposable
    {
        readonly System.Windows.Forms.Form _form;
        readonly System.Windows.Forms.TabControl _tabs = new System.Windows.Forms.TabControl { Dock = System.Windows.Forms.DockStyle.Fill };
        public PaletteSet(string name) { Name = name; _form = new System.Windows.Forms.Form { Text = name, Width = 320, Height = 480 }; _form.Controls.Add(_tabs); _form.FormClosing += (s, e) => { e.Cancel = true; _form.Hide(); }; }
        /// <summary>
        /// The GUID is ignored in this stub. In AutoCAD it identifies the palette set, so its size,
        /// position and docking are saved and restored between sessions.
        /// </summary>
        public PaletteSet(string name, Guid toolID) : this(name) { }
        public string Name { get; set; }
        public int Count => _tabs.TabPages.Count;
        public bool IsDisposed => _form.IsDisposed;
        public bool Visible { get => _form.Visible; set { if (value) _form.Show(); else _form.Hide(); } }
        public System.Drawing.Size Size { get => _form.Size; set => _form.Size = value; }
        public System.Drawing.Size MinimumSize { get => _form.MinimumSize; set => _form.MinimumSize = value; }
        public int Add(string name, System.Windows.Forms.Control control)
        {
            var page = new System.Windows.Forms.TabPage(name); control.Dock = System.Windows.Forms.DockStyle.Fill; page.Controls.Add(control); _tabs.TabPages.Add(page);
            return _tabs.TabPages.Count - 1;
        }
        public void Dispose() => _form.Dispose();
    }

    public class MenuItem
    {
        public MenuItem(string text) { Text = text; }
        public string Text { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler Click;
        internal void PerformClick() => Click?.Invoke(this, EventArgs.Empty);
    }
    public class MenuItemCollection : List<MenuItem> { }
    public class ContextMenuExtension
    {
        public string Title { get; set; }
        public MenuItemCollection MenuItems { get; } = new MenuItemCollection();
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        /// <summary>True while the named command runs (the host's own commands included).</summary>
        public static bool IsCommandActive(string name) =>
            string.Equals(ApplicationServices.Application.DocumentManager.MdiActiveDocument?.CommandInProgress, name, StringComparison.OrdinalIgnoreCase);
    }
    public static class ObjectContexts
    {
        public static List<ObjectContext> GetContexts(DBObject obj, string collectionName)
        {
            var c = obj.Database?.ObjectContextManager.GetContextCollection(collectionName);
            return c == null || !(obj is Entity e) ? new List<ObjectContext>() : e.AnnoScales.Select(c.GetContext).Where(x => x != null).ToList();
        }
    }
    /// <summary>The line-weight combo box.</summary>
    public class LineWeightPicker : System.Windows.Forms.ComboBox
    {
        public LineWeightPicker()
        {
            DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            var conv = new LineWeightConverter();
            foreach (LineWeight lw in Enum.GetValues(typeof(LineWeight))) Items.Add(conv.ConvertTo(lw, typeof(string)));
            SelectedIndexChanged += (s, e) => SelectionChanged?.Invoke(this, e);
        }
        public event EventHandler SelectionChanged;
    }
}

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>The linetype picker: lists the drawing's linetypes and reads the chosen name from the input.</summary>
    public class LinetypeDialog
    {
        public bool IncludeByBlockByLayer { get; set; }
        public ObjectId Linetype { get; set; }
        /// <summary>
        /// In this stub no window opens. It prints the linetype names, takes the next input line as
        /// the chosen name, and returns Cancel when input ends or no linetype has that name.
        /// AutoCAD shows its modal linetype selection dialog instead.
        /// </summary>
        public System.Windows.Forms.DialogResult ShowDialog()
        {
            var db = ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database;
            var table = (SymbolTable)db.LinetypeTableId.Obj;
            var names = table.Records.Where(r => !r.IsErased).Select(r => ((SymbolTableRecord)r.Obj).Name)
                .Where(n => IncludeByBlockByLayer || (n != "ByBlock" && n != "ByLayer")).ToList();
            ApplicationServices.HostOutput.Write("Linetypes: " + string.Join(", ", names) + "\n");
            var line = ApplicationServices.HostInput.ReadLine();
            ApplicationServices.HostOutput.Write("Select linetype: " + (line ?? "*cancel*") + "\n");
            var rec = line == null ? null : table.Find(line.Trim());
            if (rec == null) return System.Windows.Forms.DialogResult.Cancel;
            Linetype = rec.ObjectId;
            return System.Windows.Forms.DialogResult.OK;
        }
    }
}
