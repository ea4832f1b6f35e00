// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the drawing database's objects,
// ids, XData, id mappings, dictionaries and Xrecords. Written from the Telrarex plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }
    public enum DuplicateRecordCloning { NotApplicable = 0, Ignore = 1, Replace = 2, XrefMangleName = 3, MangleName = 4 }
    public enum DwgVersion { Current = 33, AC1024 = 29, AC1027 = 31, AC1032 = 33, Newest = 33 }

    public enum DxfCode : short
    {
        Text = 1, XTextString = 300, Int16 = 70, Int32 = 90, Real = 40, XCoordinate = 10,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001, ExtendedDataControlString = 1002,
        ExtendedDataLayerName = 1003, ExtendedBinaryChunk = 1004, ExtendedDataHandle = 1005,
        ExtendedDataXCoordinate = 1010, ExtendedDataWorldXCoordinate = 1011, ExtendedDataWorldXDisp = 1012, ExtendedDataWorldXDir = 1013,
        ExtendedDataReal = 1040, ExtendedDataDist = 1041, ExtendedDataScale = 1042,
        ExtendedDataInteger16 = 1070, ExtendedDataInteger32 = 1071,
    }

    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public bool Equals(Handle other) => Value == other.Value;
        public override bool Equals(object obj) => obj is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>An id names one object of one database; Null names none.</summary>
    public struct ObjectId : IEquatable<ObjectId>, IComparable<ObjectId>
    {
        internal readonly IdSlot Slot;
        internal ObjectId(IdSlot slot) { Slot = slot; }
        public ObjectId(IntPtr oldIdPtr) { Slot = DBObject.FromPtr(oldIdPtr)?.ObjectId.Slot; }
        internal DBObject Obj => Slot?.Obj;
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsValid => Obj != null && Obj.Database != null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Database Database => Obj?.Database;
        public Handle Handle => Obj?.Handle ?? default;
        public RXClass ObjectClass => Obj == null ? null : RXClass.Get(Obj.GetType());
        public IntPtr OldIdPtr => Obj == null ? IntPtr.Zero : Obj.UnmanagedObject;
        public DBObject GetObject(OpenMode mode) => Database.TransactionManager.GetObject(this, mode);
        public DBObject GetObject(OpenMode mode, bool openErased) => Database.TransactionManager.GetObject(this, mode, openErased);
        public bool Equals(ObjectId other) => ReferenceEquals(Slot, other.Slot);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Slot == null ? 0 : Slot.GetHashCode();
        public int CompareTo(ObjectId other) => Handle.Value.CompareTo(other.Handle.Value);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        /// <summary>
        /// This prints the handle's value in decimal. AutoCAD prints the id's native pointer value
        /// in the parentheses instead.
        /// </summary>
        public override string ToString() => "(" + Handle.Value + ")";
    }

    /// <summary>What an id points at; SwapIdWith swaps the objects of two slots.</summary>
    internal sealed class IdSlot { internal DBObject Obj; }

    public class ObjectIdCollection : IEnumerable
    {
        readonly List<ObjectId> _ids = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { _ids.AddRange(ids); }
        public int Count => _ids.Count;
        public ObjectId this[int i] { get => _ids[i]; set => _ids[i] = value; }
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public void CopyTo(ObjectId[] array, int index) => _ids.CopyTo(array, index);
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    public class DBObjectCollection : IEnumerable, IDisposable
    {
        readonly List<DBObject> _objs = new List<DBObject>();
        public int Count => _objs.Count;
        public DBObject this[int i] { get => _objs[i]; set => _objs[i] = value; }
        public int Add(DBObject o) { _objs.Add(o); return _objs.Count - 1; }
        public void RemoveAt(int i) => _objs.RemoveAt(i);
        public void Clear() => _objs.Clear();
        public IEnumerator GetEnumerator() => _objs.GetEnumerator();
        public void Dispose() { }
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        public object Value { get; }
        /// <summary>The value boxed as the drawing keeps it for its group code (1070 short, 1071 int, 1040 double, 1010 point, 1000 string…).</summary>
        internal static TypedValue Normalize(TypedValue tv)
        {
            int c = tv.TypeCode; object v = tv.Value;
            if (v == null) return tv;
            if (v is bool b) v = b ? 1 : 0;
            if (v is Enum) v = Convert.ToInt32(v);
            bool Between(int lo, int hi) => c >= lo && c <= hi;
            if (c == 1070 || Between(60, 79) || Between(170, 179) || Between(270, 289)) v = Convert.ToInt16(v);
            else if (c == 1071 || Between(90, 99)) v = Convert.ToInt32(v);
            else if (Between(1040, 1042) || Between(40, 59) || Between(140, 149)) v = Convert.ToDouble(v);
            else if (Between(1010, 1013) || Between(10, 18)) v = v is Vector3d vec ? new Point3d(vec.X, vec.Y, vec.Z) : v is Point2d p2 ? new Point3d(p2.X, p2.Y, 0) : v;
            else if (Between(1000, 1003) || Between(300, 309) || Between(1, 9)) v = v.ToString();
            return new TypedValue(c, v);
        }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public class ResultBuffer : DisposableWrapper, IEnumerable
    {
        readonly List<TypedValue> _values = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { _values.AddRange(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public void Add(object value) => _values.Add((TypedValue)value);
        public TypedValue[] AsArray() => _values.ToArray();
        public ResultBufferEnumerator GetEnumerator() => new ResultBufferEnumerator(_values);
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        internal ResultBuffer Copy() => new ResultBuffer(_values.ToArray());
    }

    /// <summary>The enumerators the stand-in's collections hand out: a snapshot list walked in order.</summary>
    public abstract class ListEnumerator<T> : IEnumerator
    {
        readonly IList<T> _items; int _i = -1;
        internal ListEnumerator(IList<T> items) { _items = items; }
        public T Current => _items[_i];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_i < _items.Count;
        public void Reset() { _i = -1; }
    }
    public class ResultBufferEnumerator : ListEnumerator<TypedValue> { internal ResultBufferEnumerator(List<TypedValue> values) : base(values) { } }

    public class IdPair
    {
        internal IdPair(ObjectId key, ObjectId value, bool isCloned) { Key = key; Value = value; IsCloned = isCloned; }
        public ObjectId Key { get; }
        public ObjectId Value { get; }
        public bool IsCloned { get; }
    }

    public class IdMapping : DisposableWrapper, IEnumerable
    {
        internal readonly Dictionary<ObjectId, IdPair> Pairs = new Dictionary<ObjectId, IdPair>();
        public IdPair this[ObjectId key] => Pairs[key];
        public IdPair Lookup(ObjectId key) => Pairs.TryGetValue(key, out var p) ? p : new IdPair(key, ObjectId.Null, false);
        public bool Contains(ObjectId key) => Pairs.ContainsKey(key);
        public void Add(IdPair pair) => Pairs[pair.Key] = pair;
        public Database OriginalDatabase { get; internal set; }
        public Database DestinationDatabase { get; internal set; }
        public DeepCloneType DeepCloneContext { get; internal set; }
        public DuplicateRecordCloning DuplicateRecordCloning { get; internal set; }
        public IEnumerator GetEnumerator() => Pairs.Values.GetEnumerator();
    }
    public enum DeepCloneType { Copy = 0, Explode = 1, Block = 2, Xref = 3, Wblock = 4, Insert = 5, WblockObjects = 6, InsertNoErase = 7, InsertCopy = 8 }

    public class ObjectEventArgs : EventArgs { public ObjectEventArgs(DBObject obj) { DBObject = obj; } public DBObject DBObject { get; } }
    public class ObjectErasedEventArgs : ObjectEventArgs { public ObjectErasedEventArgs(DBObject obj, bool erased) : base(obj) { Erased = erased; } public bool Erased { get; } }
    public class IdMappingEventArgs : EventArgs { public IdMappingEventArgs(IdMapping m) { IdMapping = m; } public IdMapping IdMapping { get; } }
    public class DatabaseIOEventArgs : EventArgs { public DatabaseIOEventArgs(string fileName) { FileName = fileName; } public string FileName { get; } }
    public class ProxyResurrectionCompletedEventArgs : EventArgs
    {
        public ProxyResurrectionCompletedEventArgs(string appName, ObjectIdCollection ids) { ApplicationName = appName; Ids = ids; }
        public string ApplicationName { get; }
        public ObjectIdCollection Ids { get; }
    }
    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);
    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);
    public delegate void IdMappingEventHandler(object sender, IdMappingEventArgs e);
    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);
    public delegate void ProxyResurrectionCompletedEventHandler(object sender, ProxyResurrectionCompletedEventArgs e);

    /// <summary>Every object of a drawing: identity, ownership, XData, extension dictionary and the open state.</summary>
    public abstract class DBObject : Drawable
    {
        static long _nextPtr = 0x10000;
        ResultBuffer _xdata;
        /// <summary>
        /// Nothing here checks Mode before a change is made. AutoCAD throws eNotOpenForWrite when
        /// an object that is open only for read is modified.
        /// </summary>
        internal OpenMode Mode = OpenMode.ForWrite;
        protected DBObject() { UnmanagedObject = NewPtr(this); }
        /// <summary>Each object gets a fake native pointer, by which RXObject.Create and ObjectId(IntPtr) find it again.</summary>
        internal static readonly Dictionary<IntPtr, WeakReference> Native = new Dictionary<IntPtr, WeakReference>();
        internal static IntPtr NewPtr(object o) { var p = new IntPtr(System.Threading.Interlocked.Increment(ref _nextPtr)); lock (Native) Native[p] = new WeakReference(o); return p; }
        internal static DBObject FromPtr(IntPtr p) => FromPtrAny(p) as DBObject;
        internal static object FromPtrAny(IntPtr p) { lock (Native) return Native.TryGetValue(p, out var w) ? w.Target : null; }

        public ObjectId ObjectId { get; internal set; }
        public ObjectId Id => ObjectId;
        public Handle Handle { get; internal set; }
        public Database Database { get; internal set; }
        public ObjectId OwnerId { get; set; }
        public ObjectId ExtensionDictionary { get; internal set; }
        public bool IsErased { get; internal set; }
        public bool IsNewObject { get; internal set; }
        public bool IsWriteEnabled => Mode == OpenMode.ForWrite;
        public bool IsModified { get; internal set; }
        public AnnotativeStates Annotative { get; set; } = AnnotativeStates.False;

        public event ObjectEventHandler Modified;
        public event ObjectErasedEventHandler Erased;
        public event ObjectEventHandler SubObjectModified;
        internal void RaiseModified() { IsModified = true; Modified?.Invoke(this, new ObjectEventArgs(this)); Database?.RaiseObjectModified(this); }

        /// <summary>
        /// UpgradeOpen only sets the mode here. AutoCAD throws eWasOpenForWrite when the object is
        /// already open for write.
        /// </summary>
        public void UpgradeOpen() { Mode = OpenMode.ForWrite; }
        public void DowngradeOpen() { Mode = OpenMode.ForRead; }
        public void RecordGraphicsModified(bool setModified) { if (setModified) RaiseModified(); }

        public void Erase() => Erase(true);
        public void Erase(bool erasing)
        {
            if (IsErased == erasing) return;
            IsErased = erasing;
            Erased?.Invoke(this, new ObjectErasedEventArgs(this, erasing));
            Database?.RaiseObjectErased(this, erasing);
        }

        public ResultBuffer XData
        {
            get => _xdata?.Copy();
            set
            {
                // As in AutoCAD: each application's group in the value replaces that application's group.
                var groups = Groups(_xdata);
                // Nothing here checks that each application name is registered in the RegAppTable,
                // or that the data stays within the XData size limit. AutoCAD throws for an
                // unregistered application and for oversized XData.
                foreach (var g in Groups(value == null ? null : new ResultBuffer(value.AsArray().Select(TypedValue.Normalize).ToArray()))) groups[(string)g.Value[0].Value] = g.Value;
                // an application group with nothing but its name removes it
                _xdata = new ResultBuffer(groups.Where(g => g.Value.Count > 1).SelectMany(g => g.Value).ToArray());
                // as AutoCAD: an object a transaction holds open for write notifies when that transaction commits
                if (Database?.TransactionManager.Holds(this) == true || TransactionManager.ForOpenClose.Holds(this)) IsModified = true; else RaiseModified();
            }
        }
        static Dictionary<string, List<TypedValue>> Groups(ResultBuffer rb)
        {
            var d = new Dictionary<string, List<TypedValue>>();
            if (rb == null) return d;
            List<TypedValue> cur = null;
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) d[(string)tv.Value] = cur = new List<TypedValue>();
                cur?.Add(tv);
            }
            return d;
        }
        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var g = Groups(_xdata);
            return g.TryGetValue(applicationName, out var l) ? new ResultBuffer(l.ToArray()) : null;
        }
        internal ResultBuffer RawXData { get => _xdata; set => _xdata = value; }

        /// <summary>A copy that belongs to no database.</summary>
        public virtual object Clone()
        {
            var c = (DBObject)MemberwiseClone();
            c.ObjectId = ObjectId.Null; c.Handle = default; c.Database = null; c.IsErased = false; c.Mode = OpenMode.ForWrite;
            c.ExtensionDictionary = ObjectId.Null; c.Modified = null; c.Erased = null; c.SubObjectModified = null;
            c.UnmanagedObject = NewPtr(c);
            c._xdata = _xdata?.Copy();
            c.CloneState(this);
            return c;
        }
        /// <summary>Deep-copies the mutable state a clone must not share.</summary>
        protected internal virtual void CloneState(DBObject source) { }
        /// <summary>Points the ids this object holds at their copies (cloning into another database).</summary>
        internal virtual void TranslateIds(Func<ObjectId, ObjectId> map) { }

        public void SwapIdWith(ObjectId otherId, bool swapXdata, bool swapExtDict)
        {
            var other = otherId.Obj;
            var (myId, myHandle, myOwner) = (ObjectId, Handle, OwnerId);
            ObjectId = otherId; Handle = other.Handle; OwnerId = other.OwnerId;
            other.ObjectId = myId; other.Handle = myHandle; other.OwnerId = myOwner;
            ObjectId.Slot.Obj = this; other.ObjectId.Slot.Obj = other;
            if (this is Entity a && other is Entity b) { var blk = a.BlockId; a.BlockId = b.BlockId; b.BlockId = blk; }
            if (swapXdata) { var x = _xdata; _xdata = other._xdata; other._xdata = x; }
            if (swapExtDict) { var e = ExtensionDictionary; ExtensionDictionary = other.ExtensionDictionary; other.ExtensionDictionary = e; }
        }

        public DBObject DeepClone(DBObject owner, IdMapping idMap, bool isPrimary)
        {
            var ov = Overrule.Find<ObjectOverrule>(this);
            return ov != null ? Overrule.Run(ov, this, () => ov.DeepClone(this, owner, idMap, isPrimary)) : SubDeepClone(owner, idMap, isPrimary);
        }
        public DBObject WblockClone(RXObject owner, IdMapping idMap, bool isPrimary)
        {
            var ov = Overrule.Find<ObjectOverrule>(this);
            return ov != null ? Overrule.Run(ov, this, () => ov.WblockClone(this, owner, idMap, isPrimary)) : SubWblockClone(owner, idMap, isPrimary);
        }
        /// <summary>Copies this object into the owner's database (or the mapping's destination) and records the pair.</summary>
        protected internal virtual DBObject SubDeepClone(DBObject owner, IdMapping idMap, bool isPrimary)
        {
            var c = (DBObject)Clone();
            var db = owner?.Database ?? idMap.DestinationDatabase ?? Database;
            if (owner is BlockTableRecord btr && c is Entity e) btr.AppendEntity(e);
            else db.AddObject(c, owner?.ObjectId ?? OwnerId);
            idMap.Add(new IdPair(ObjectId, c.ObjectId, true));
            return c;
        }
        /// <summary>Into another drawing (the owner that drawing, or one of its objects) the copy goes as WblockCloneObjects copies.</summary>
        protected internal virtual DBObject SubWblockClone(RXObject owner, IdMapping idMap, bool isPrimary) =>
            owner is Database || owner is DBObject o && o.Database != Database ? Cloner.CloneInto(ObjectId, owner as DBObject, idMap, idMap.DuplicateRecordCloning).Obj : SubDeepClone(owner as DBObject, idMap, isPrimary);
        public override void Dispose() { base.Dispose(); }
    }

    public class Xrecord : DBObject
    {
        ResultBuffer _data;
        public ResultBuffer Data { get => _data; set => _data = value == null ? null : new ResultBuffer(value.AsArray().Select(TypedValue.Normalize).ToArray()); }
        protected internal override void CloneState(DBObject source) { Data = Data?.Copy(); }
    }

    public class DBDictionary : DBObject, IEnumerable
    {
        internal SortedDictionary<string, ObjectId> Entries = new SortedDictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        public bool TreatElementsAsHard { get; set; }
        public int Count => Entries.Count;
        public bool Contains(string key) => Entries.ContainsKey(key);
        public bool Contains(ObjectId id) => Entries.ContainsValue(id);
        public ObjectId GetAt(string key) => Entries.TryGetValue(key, out var id) ? id : throw new Exception(ErrorStatus.KeyNotFound, key);
        public ObjectId SetAt(string key, DBObject value)
        {
            if (value.ObjectId.IsNull) Database.AddObject(value, ObjectId); else value.OwnerId = ObjectId;
            Entries[key] = value.ObjectId;
            RaiseModified();
            return value.ObjectId;
        }
        public ObjectId Remove(string key) { var id = GetAt(key); Entries.Remove(key); RaiseModified(); return id; }
        public void SetName(string oldName, string newName) { var id = GetAt(oldName); Entries.Remove(oldName); Entries[newName] = id; RaiseModified(); }
        public void Remove(ObjectId id) { foreach (var k in Entries.Where(e => e.Value == id).Select(e => e.Key).ToList()) Entries.Remove(k); RaiseModified(); }
        public string NameAt(ObjectId id) => Entries.FirstOrDefault(e => e.Value == id).Key;
        public ObjectId this[string key] => GetAt(key);
        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(Entries.Where(e => !e.Value.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        protected internal override void CloneState(DBObject source) { Entries = new SortedDictionary<string, ObjectId>(Entries, StringComparer.OrdinalIgnoreCase); }
        /// <summary>Cloned into another drawing, a dictionary takes copies of its entries along.</summary>
        internal override void TranslateIds(Func<ObjectId, ObjectId> map) { foreach (var k in Entries.Keys.ToList()) Entries[k] = map(Entries[k]); }
    }

    public class DbDictionaryEnumerator : ListEnumerator<DBDictionaryEntry>
    {
        internal DbDictionaryEnumerator(List<KeyValuePair<string, ObjectId>> items) : base(items.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList()) { }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }
}
