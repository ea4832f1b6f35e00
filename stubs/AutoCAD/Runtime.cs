// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime), written from the Telrarex plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    [Flags]
    public enum CommandFlags { Modal = 0, Transparent = 1, UsePickSet = 2, Redraw = 4, NoPaperSpace = 8, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public CommandMethodAttribute(string globalName, CommandFlags flags) : this(globalName) { Flags = flags; }
        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags) : this(globalName, flags) { GroupName = groupName; }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags) : this(groupName, globalName, flags) { LocalizedNameId = localizedNameId; }
        /// <summary>
        /// The context-menu type is dropped, so this attribute has no ContextMenuExtensionType,
        /// which AutoCAD's attribute keeps.
        /// </summary>
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags, Type contextMenuExtensionType) : this(groupName, globalName, localizedNameId, flags) { }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags, Type contextMenuExtensionType, string helpFileName, string helpTopic) : this(groupName, globalName, localizedNameId, flags) { HelpFileName = helpFileName; HelpTopic = helpTopic; }
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags, string helpTopic) : this(groupName, globalName, localizedNameId, flags) { HelpTopic = helpTopic; }
        public string GroupName { get; }
        public string GlobalName { get; }
        public string LocalizedNameId { get; }
        public CommandFlags Flags { get; }
        public string HelpFileName { get; set; }
        public string HelpTopic { get; set; }
    }

    public enum ErrorStatus { OK = 0, InvalidInput = 5, WrongObjectType = 8, NotOpenForWrite = 80, AccessDenied = 113, BadInput = 90, MissingDxfField = 101, BadDxfValue = 102, OtherVersionData = 134, StandardStyle = 200, KeyNotFound = 3, DuplicateKey = 4, WasErased = 86, NullObjectId = 6, FileNotFound = 14, NotApplicable = 3000 }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    public class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.Get(type);
        /// <summary>The managed object of a native pointer.</summary>
        public static RXObject Create(IntPtr unmanagedPointer, bool autoDelete) => DBObject.FromPtr(unmanagedPointer);
    }

    public class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// Disposing only sets IsDisposed; in AutoCAD, disposing a wrapper releases or closes the
        /// native object behind it.
        /// </summary>
        public virtual void Dispose() { IsDisposed = true; }
        public IntPtr UnmanagedObject { get; internal set; }
    }

    public sealed class RXClass : RXObject
    {
        static readonly Dictionary<Type, RXClass> _classes = new Dictionary<Type, RXClass>();
        internal Type Type { get; private set; }
        internal static RXClass Get(Type t)
        {
            if (!_classes.TryGetValue(t, out var c)) _classes[t] = c = new RXClass { Type = t };
            return c;
        }
        /// <summary>
        /// The name is built from the managed type name, so it differs from AutoCAD's native class
        /// name wherever the two names differ, as for DBText, whose native class is AcDbText.
        /// </summary>
        public string Name => "AcDb" + Type.Name;
    }

    public static class ExtensionLoader
    {
        static readonly HashSet<string> _loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static bool IsLoaded(string moduleName) => _loaded.Contains(System.IO.Path.GetFileName(moduleName));
        /// <summary>Loads a managed module into the host (AutoCAD's NETLOAD/ARX load).</summary>
        public static void Load(string fileName)
        {
            if (!System.IO.File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound, fileName);
            System.Reflection.Assembly.LoadFrom(fileName);
            _loaded.Add(System.IO.Path.GetFileName(fileName));
        }
        internal static void MarkLoaded(string moduleName) => _loaded.Add(System.IO.Path.GetFileName(moduleName));
    }

    /// <summary>
    /// Base of every overrule. Registered overrules are kept per RX class; the entities of the
    /// stand-in ask <see cref="Find{T}"/> for the overrule that applies before doing their own work.
    /// </summary>
    public abstract class Overrule : RXObject
    {
        static readonly List<KeyValuePair<RXClass, Overrule>> _registry = new List<KeyValuePair<RXClass, Overrule>>();
        [ThreadStatic] static HashSet<(Overrule, DBObject)> _active;
        string _xdataApp;

        public static bool Overruling { get; set; }
        public static void AddOverrule(RXClass rxClass, Overrule overrule, bool addAtHead)
        {
            var kv = new KeyValuePair<RXClass, Overrule>(rxClass, overrule);
            if (addAtHead) _registry.Insert(0, kv); else _registry.Add(kv);
        }
        public static void RemoveOverrule(RXClass rxClass, Overrule overrule) =>
            _registry.RemoveAll(kv => kv.Key == rxClass && kv.Value == overrule);
        public void SetXDataFilter(string appName) { _xdataApp = appName; }
        public virtual bool IsApplicable(RXObject overruledSubject) => true;

        internal static T Find<T>(DBObject obj) where T : Overrule
        {
            if (!Overruling || obj == null) return null;
            var cls = obj.GetType();
            foreach (var kv in _registry)
            {
                if (!(kv.Value is T ov) || !kv.Key.Type.IsAssignableFrom(cls)) continue;
                if (_active != null && _active.Contains((ov, obj))) continue;
                if (ov._xdataApp != null && obj.GetXDataForApplication(ov._xdataApp) == null) continue;
                if (ov.IsApplicable(obj)) return ov;
            }
            return null;
        }
        /// <summary>Runs an overrule's member for an object; calls on the same object made inside it go to the default.</summary>
        internal static R Run<R>(Overrule ov, DBObject obj, Func<R> f)
        {
            (_active ?? (_active = new HashSet<(Overrule, DBObject)>())).Add((ov, obj));
            try { return f(); }
            finally { _active.Remove((ov, obj)); }
        }
        internal static void Run(Overrule ov, DBObject obj, Action f) => Run(ov, obj, () => { f(); return 0; });
    }
}

namespace Autodesk.AutoCAD.Runtime.Windows { internal static class Marker { } }
namespace Autodesk.AutoCAD.BoundaryRepresentation { internal static class Marker { } }
