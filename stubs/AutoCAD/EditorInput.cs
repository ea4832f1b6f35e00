// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.EditorInput): the Editor's prompts and jigs read the host's
// input lines (a point "x,y[,z]", a number, a keyword, text, an empty line for Enter, "*cancel*" for Esc)
// and echo each prompt with its answer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }
    [Flags] public enum UserInputControls { Accept = 0, NullResponseAccepted = 8, GovernedByOrthoMode = 1, DoNotEchoCancelForCtrlC = 4, DoNotUpdateLastPoint = 16, Accept3dCoordinates = 128, AcceptOtherInputString = 2048, NoZeroResponseAccepted = 64, NoNegativeResponseAccepted = 32 }

    public class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; set; }
        public string LocalName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Matches never reads Visible or Enabled, and GetDisplayString lists every keyword, so
        /// here a hidden or disabled keyword is still shown and accepted; in AutoCAD a disabled
        /// keyword cannot be entered and a hidden one is left out of the displayed list.
        /// </summary>
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        internal bool Matches(string s)
        {
            var name = s.StartsWith("_") ? GlobalName : LocalName; // "_X": the global keyword, as sent by code
            s = s.TrimStart('_');
            if (string.Equals(s, name, StringComparison.OrdinalIgnoreCase) || string.Equals(s, GlobalName, StringComparison.OrdinalIgnoreCase)) return true;
            var caps = new string(name.Where(char.IsUpper).ToArray());
            return caps.Length > 0 && string.Equals(s, caps, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> _items = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => _items.Add(new Keyword(globalName, localName, displayName));
        public void Clear() => _items.Clear();
        public int Count => _items.Count;
        public Keyword this[int i] => _items[i];
        public string Default { get; set; }
        public string GetDisplayString(bool showNoDefault) => _items.Count == 0 ? "" : "[" + string.Join("/", _items.Select(k => k.DisplayName)) + "]";
        internal Keyword Match(string s) => _items.FirstOrDefault(k => k.Matches(s));
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        protected PromptOptions(string messageAndKeywords, string globalKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            Keywords.Clear();
            var globals = (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int a = messageAndKeywords.IndexOf('['), b = messageAndKeywords.IndexOf(']', a + 1);
            var locals = a >= 0 && b > a ? messageAndKeywords.Substring(a + 1, b - a - 1).Split('/') : globals;
            for (int i = 0; i < globals.Length; i++) Keywords.Add(globals[i], i < locals.Length ? locals[i].Split('=')[0].Trim() : globals[i]);
            AppendKeywordsToMessage = false;
        }
        internal string Text
        {
            get
            {
                var m = Message ?? "";
                if (AppendKeywordsToMessage && Keywords.Count > 0 && m.IndexOf('[') < 0) m = m.TrimEnd(' ', ':') + " " + Keywords.GetDisplayString(true);
                return m.TrimEnd();
            }
        }
    }
    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
        /// <summary>
        /// GetPoint never reads UseBasePoint or BasePoint, so this stub draws no rubber-band line
        /// from the base point, unlike AutoCAD, which does when UseBasePoint is true.
        /// </summary>
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }
    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type type, bool exact)> Allowed = new List<(Type, bool)>();
        internal string RejectMessage;
        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        /// <summary>
        /// GetEntity never reads this flag, so an object on a locked layer is picked like any other
        /// here; AutoCAD rejects such objects unless the flag is true.
        /// </summary>
        public bool AllowObjectOnLockedLayer { get; set; }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        /// <summary>
        /// Nothing checks that SetRejectMessage came first, while AutoCAD throws when
        /// AddAllowedClass is called before a reject message is set.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => Allowed.Add((type, exactMatch));
    }
    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        /// <summary>
        /// GetString never reads AllowSpaces and always returns the whole line, spaces included; in
        /// AutoCAD, when AllowSpaces is false, a space ends the input as Enter does.
        /// </summary>
        public bool AllowSpaces { get; set; } = true;
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }
    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public PromptDoubleOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public bool AllowArbitraryInput { get; set; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }
    public class PromptIntegerOptions : PromptOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public PromptIntegerOptions(string messageAndKeywords, string globalKeywords, int lowerLimit, int upperLimit) : base(messageAndKeywords, globalKeywords) { LowerLimit = lowerLimit; UpperLimit = upperLimit; }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public int DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string s) { Status = status; StringResult = s; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }
    public class PromptStringResult : PromptResult { internal PromptStringResult(PromptStatus s, string str) : base(s, str) { } }
    public class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus s, string str, Point3d v) : base(s, str) { Value = v; } public Point3d Value { get; } }
    public class PromptEntityResult : PromptResult { internal PromptEntityResult(PromptStatus s, string str, ObjectId id, Point3d p) : base(s, str) { ObjectId = id; PickedPoint = p; } public ObjectId ObjectId { get; } public Point3d PickedPoint { get; } }
    public class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus s, string str, double v) : base(s, str) { Value = v; } public double Value { get; } }
    public class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus s, string str, int v) : base(s, str) { Value = v; } public int Value { get; } }
    public class PromptSelectionResult : PromptResult { internal PromptSelectionResult(PromptStatus s, SelectionSet v) : base(s, null) { Value = v; } public SelectionSet Value { get; } }

    public class SelectedObject { internal SelectedObject(ObjectId id) { ObjectId = id; } public ObjectId ObjectId { get; } }
    public class SelectionSet : IEnumerable
    {
        readonly List<ObjectId> _ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _ids = ids.ToList(); }
        public int Count => _ids.Count;
        public SelectedObject this[int i] => new SelectedObject(_ids[i]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public IEnumerator GetEnumerator() => _ids.Select(i => new SelectedObject(i)).GetEnumerator();
    }
    public class SelectionAddedEventArgs : EventArgs { public ObjectIdCollection AddedObjects { get; } = new ObjectIdCollection(); }
    public class SelectionRemovedEventArgs : EventArgs { public ObjectIdCollection RemovedObjects { get; } = new ObjectIdCollection(); }
    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);
    public delegate void SelectionRemovedEventHandler(object sender, SelectionRemovedEventArgs e);

    public class Editor
    {
        internal Editor(Document doc) { Document = doc; }
        public Document Document { get; }
        internal List<ObjectId> Implied = new List<ObjectId>();
        public event EventHandler EnteringQuiescentState;
        public event SelectionAddedEventHandler SelectionAdded;
        public event SelectionRemovedEventHandler SelectionRemoved;
        public bool IsQuiescent { get; internal set; } = true;
        internal void RaiseQuiescent() { IsQuiescent = true; EnteringQuiescentState?.Invoke(this, EventArgs.Empty); }

        public void WriteMessage(string message) => HostOutput.Write(message);
        public void WriteMessage(string message, params object[] parameter) => HostOutput.Write(string.Format(message, parameter));
        /// <summary>
        /// Has an empty body, so it does nothing in this stub, while AutoCAD regenerates the
        /// drawing's display.
        /// </summary>
        public void Regen() { }

        /// <summary>Reads one answer for a prompt: returns null for Esc or end of input.</summary>
        static string Ask(string prompt)
        {
            var line = Read(prompt);
            if (line == null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase)) return null;
            return line.Trim();
        }
        /// <summary>Reads and echoes a prompt's line; F1 opens the running command's help and asks again.</summary>
        static string Read(string prompt)
        {
            while (true)
            {
                var line = HostInput.ReadLine();
                HostOutput.Write(Echo(prompt) + (line ?? "*cancel*") + "\n");
                if (line?.Trim().Equals("F1", StringComparison.OrdinalIgnoreCase) != true || HostInput.Help == null) return line;
                HostInput.Help();
            }
        }
        static string Echo(string prompt) { prompt = prompt.TrimEnd(); return prompt.EndsWith(":") ? prompt + " " : prompt + ": "; }
        internal static bool TryPoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            var parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3) return false;
            var v = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var s = Ask(options.Text);
                if (s == null) return new PromptPointResult(PromptStatus.Cancel, null, default);
                if (s == "") { if (options.AllowNone) return new PromptPointResult(PromptStatus.None, "", default); continue; }
                var k = options.Keywords.Match(s);
                if (k != null) return new PromptPointResult(PromptStatus.Keyword, k.GlobalName, default);
                if (TryPoint(s, out var p)) return new PromptPointResult(PromptStatus.OK, null, p);
                WriteMessage("Point or option keyword required.\n");
            }
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords) { var o = new PromptKeywordOptions(message); foreach (var k in globalKeywords) o.Keywords.Add(k); return GetKeywords(o); }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var s = Ask(options.Text);
                if (s == null) return new PromptResult(PromptStatus.Cancel, null);
                if (s == "")
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default)) return new PromptResult(PromptStatus.OK, options.Keywords.Default);
                    if (options.AllowNone) return new PromptResult(PromptStatus.None, "");
                    continue;
                }
                var k = options.Keywords.Match(s);
                if (k != null) return new PromptResult(PromptStatus.OK, k.GlobalName);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, s);
                WriteMessage("Invalid option keyword.\n");
            }
        }

        public PromptStringResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptStringResult GetString(PromptStringOptions options)
        {
            var line = Read(options.Text);
            if (line == null || line.Trim().Equals("*cancel*", StringComparison.OrdinalIgnoreCase)) return new PromptStringResult(PromptStatus.Cancel, null);
            if (line == "" && options.UseDefaultValue) line = options.DefaultValue;
            return new PromptStringResult(PromptStatus.OK, line);
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                var s = Ask(options.Text + (options.UseDefaultValue ? " <" + options.DefaultValue.ToString(CultureInfo.InvariantCulture) + ">" : ""));
                if (s == null) return new PromptDoubleResult(PromptStatus.Cancel, null, 0);
                if (s == "")
                {
                    if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, null, options.DefaultValue);
                    if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, "", 0);
                    continue;
                }
                var k = options.Keywords.Match(s);
                if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, k.GlobalName, 0);
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                {
                    if (v < 0 && !options.AllowNegative) { WriteMessage("Value must be positive.\n"); continue; }
                    if (v == 0 && !options.AllowZero) { WriteMessage("Value must be nonzero.\n"); continue; }
                    return new PromptDoubleResult(PromptStatus.OK, null, v);
                }
                WriteMessage("Requires numeric value.\n");
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var s = Ask(options.Text + (options.UseDefaultValue ? " <" + options.DefaultValue + ">" : ""));
                if (s == null) return new PromptIntegerResult(PromptStatus.Cancel, null, 0);
                if (s == "")
                {
                    if (options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, null, options.DefaultValue);
                    if (options.AllowNone) return new PromptIntegerResult(PromptStatus.None, "", 0);
                    continue;
                }
                var k = options.Keywords.Match(s);
                if (k != null) return new PromptIntegerResult(PromptStatus.Keyword, k.GlobalName, 0);
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                {
                    if (v < options.LowerLimit || v > options.UpperLimit) { WriteMessage("Value must be between " + options.LowerLimit + " and " + options.UpperLimit + ".\n"); continue; }
                    if (v < 0 && !options.AllowNegative) { WriteMessage("Value must be positive.\n"); continue; }
                    if (v == 0 && !options.AllowZero) { WriteMessage("Value must be nonzero.\n"); continue; }
                    return new PromptIntegerResult(PromptStatus.OK, null, v);
                }
                WriteMessage("Requires an integer value.\n");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var s = Ask(options.Text);
                if (s == null) return new PromptEntityResult(PromptStatus.Cancel, null, ObjectId.Null, default);
                if (s == "") { if (options.AllowNone) return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null, default); continue; }
                var k = options.Keywords.Match(s);
                if (k != null) return new PromptEntityResult(PromptStatus.Keyword, k.GlobalName, ObjectId.Null, default);
                var id = Pick(s, out var picked);
                if (id.IsNull) { WriteMessage("Nothing selected.\n"); continue; }
                var t = id.Obj.GetType();
                if (options.Allowed.Count > 0 && !options.Allowed.Any(a => a.exact ? a.type == t : a.type.IsAssignableFrom(t)))
                {
                    WriteMessage((options.RejectMessage ?? "Invalid selection.") + "\n");
                    continue;
                }
                return new PromptEntityResult(PromptStatus.OK, null, id, picked);
            }
        }
        /// <summary>"L" is the last entity; a point picks the topmost entity drawn there.</summary>
        ObjectId Pick(string s, out Point3d picked)
        {
            picked = Point3d.Origin;
            var db = Document.Database;
            var space = (BlockTableRecord)db.CurrentSpaceId.Obj;
            var ents = space.Entities.Where(e => !e.IsErased).ToList();
            if (s.Equals("L", StringComparison.OrdinalIgnoreCase) || s.Equals("last", StringComparison.OrdinalIgnoreCase))
            {
                if (ents.Count == 0) return ObjectId.Null;
                var last = ents.Last(); picked = ((Entity)last.Obj).GripPointsOf().FirstOrDefault();
                return last;
            }
            if (!TryPoint(s, out picked)) return ObjectId.Null;
            var p = picked;
            for (int i = ents.Count - 1; i >= 0; i--)
                if (Picking.Distance((Entity)ents[i].Obj, p) <= Picking.Aperture) return ents[i];
            return ObjectId.Null;
        }

        public PromptSelectionResult SelectImplied() =>
            Implied.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(Implied.Where(i => !i.IsErased)));
        public void SetImpliedSelection(ObjectId[] ids) { Implied = ids.ToList(); Document.RaiseImpliedSelectionChanged(); }
        public void SetImpliedSelection(SelectionSet set) => SetImpliedSelection(set?.GetObjectIds() ?? new ObjectId[0]);

        /// <summary>Runs a jig as AutoCAD does: each input line is the cursor's final position, given to the jig's Sampler, then Update/WorldDraw.</summary>
        public PromptResult Drag(Jig jig)
        {
            var status = jig.RunSampler(new JigPrompts(this));
            var res = JigPrompts.LastResult;
            if (res != null && res.Status != PromptStatus.OK) return res;
            if (status == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
            jig.RunUpdate(Document.Database);
            return new PromptResult(PromptStatus.OK, res?.StringResult);
        }
    }

    public class JigPromptOptions
    {
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        /// <summary>
        /// Only NullResponseAccepted is read, by AcquirePoint, so the other flags, such as
        /// GovernedByOrthoMode or Accept3dCoordinates, have no effect here, unlike in AutoCAD,
        /// which applies them while dragging.
        /// </summary>
        public UserInputControls UserInputControls { get; set; }
        public bool AppendKeywordsToMessage { get; set; } = true;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            var o = new PromptKeywordOptions(messageAndKeywords, globalKeywords);
            Message = messageAndKeywords; Keywords.Clear();
            foreach (Keyword k in o.Keywords) Keywords.Add(k.GlobalName, k.LocalName, k.DisplayName);
            AppendKeywordsToMessage = false;
        }
        internal string Text => (AppendKeywordsToMessage && Keywords.Count > 0 && (Message ?? "").IndexOf('[') < 0 ? (Message ?? "").TrimEnd(' ', ':') + " " + Keywords.GetDisplayString(true) : Message ?? "").TrimEnd();
    }
    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) { Message = message; }
        public JigPromptPointOptions(string messageAndKeywords, string globalKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }
    public class JigPromptStringOptions : JigPromptOptions
    {
        public JigPromptStringOptions() { }
        public JigPromptStringOptions(string message) { Message = message; }
    }

    public class JigPrompts
    {
        readonly Editor _ed;
        internal JigPrompts(Editor ed) { _ed = ed; LastResult = null; }
        [ThreadStatic] internal static PromptResult LastResult;
        public PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));
        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var po = new PromptPointOptions(options.Text) { AllowNone = (options.UserInputControls & UserInputControls.NullResponseAccepted) != 0, AppendKeywordsToMessage = false };
            foreach (Keyword k in options.Keywords) po.Keywords.Add(k.GlobalName, k.LocalName, k.DisplayName);
            var r = _ed.GetPoint(po);
            LastResult = r;
            return r;
        }
        public PromptResult AcquireString(string message) => AcquireString(new JigPromptStringOptions(message));
        public PromptResult AcquireString(JigPromptStringOptions options)
        {
            var r = _ed.GetString(new PromptStringOptions(options.Text));
            LastResult = r;
            return r;
        }
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus RunSampler(JigPrompts p) => Sampler(p);
        internal abstract void RunUpdate(Database db);
    }
    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; set; }
        protected abstract bool Update();
        internal override void RunUpdate(Database db) { Update(); }
    }
    public abstract class DrawJig : Jig
    {
        protected abstract bool WorldDraw(WorldDraw draw);
        internal override void RunUpdate(Database db) { WorldDraw(new WorldDraw(db) { IsDragging = true }); }
    }

    /// <summary>How near a picked point lies to what an entity draws.</summary>
    internal static class Picking
    {
        /// <summary>
        /// Compared with distances in drawing units, whereas AutoCAD's pick aperture is a size in
        /// screen pixels set by PICKBOX, so here how near a pick must be does not change with zoom.
        /// </summary>
        internal const double Aperture = 1.0;
        internal static double Distance(Entity e, Point3d p)
        {
            var best = double.MaxValue;
            var flat = new Point3d(p.X, p.Y, 0);
            var prims = WorldDraw.RecordGeometry(e, e.Database);
            foreach (var g in prims) best = Math.Min(best, g.DistanceTo(flat));
            return best;
        }
    }
}
