// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): symbol tables and their records,
// layouts and transactions. Written from the Telrarex plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTableRecord : DBObject
    {
        string _name = "";
        public string Name { get => _name; set { _name = value; RaiseModified(); } }
        /// <summary>
        /// A fixed false in this stub, unlike AutoCAD, which gives true for records that depend on
        /// an external reference.
        /// </summary>
        public bool IsDependent => false;
    }

    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal readonly List<ObjectId> Records = new List<ObjectId>();
        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => Records.Contains(id) && !id.IsErased;
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Exception(ErrorStatus.KeyNotFound, name);
        internal SymbolTableRecord Find(string name) =>
            Records.Select(r => r.Obj as SymbolTableRecord).FirstOrDefault(r => r != null && !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public ObjectId Add(SymbolTableRecord record)
        {
            if (record.Name != "" && !record.Name.StartsWith("*") && Has(record.Name)) throw new Exception(ErrorStatus.DuplicateKey, record.Name);
            if (record is BlockTableRecord b && b.Name.StartsWith("*U", StringComparison.OrdinalIgnoreCase) && b.Name.Length == 2) b.Name = "*U" + (Records.Count + 1);
            Database.AddObject(record, ObjectId);
            Records.Add(record.ObjectId);
            return record.ObjectId;
        }
        public SymbolTableEnumerator GetEnumerator() => new SymbolTableEnumerator(Records.Where(r => !r.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Returns this same table, so enumerating it still skips erased records; in AutoCAD this
        /// property gives a view that also yields the erased ones.
        /// </summary>
        public SymbolTable IncludingErased => this;
    }

    public class SymbolTableEnumerator : ListEnumerator<ObjectId> { internal SymbolTableEnumerator(List<ObjectId> ids) : base(ids) { } }

    public class BlockTable : SymbolTable { public new BlockTable IncludingErased => this; }
    public class LayerTable : SymbolTable { }
    public class TextStyleTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class DimStyleTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }

    public class RegAppTableRecord : SymbolTableRecord { }
    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public ObjectId LinetypeObjectId { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
    }
    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "txt";
    }
    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; } = "";
        public double PatternLength { get; set; }
        public int NumDashes { get; set; }
        internal List<double> Dashes = new List<double>();
        public void SetDashLengthAt(int index, double value) { while (Dashes.Count <= index) Dashes.Add(0); Dashes[index] = value; }
        protected internal override void CloneState(DBObject source) { Dashes = new List<double>(Dashes); }
    }
    public class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimscale { get; set; } = 1;
        public double Dimtxt { get; set; } = 2.5;
        public ObjectId Dimtxsty { get; set; }
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";
        internal readonly List<ObjectId> Entities = new List<ObjectId>();
        internal readonly List<ObjectId> References = new List<ObjectId>();
        public Point3d Origin { get; set; }
        public bool IsLayout => Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name.StartsWith("*") && !IsLayout;
        /// <summary>
        /// These three are fixed to false in this stub, whatever the block holds; AutoCAD reports
        /// them from the block's real state.
        /// </summary>
        public bool IsFromExternalReference => false;
        public bool IsFromOverlayReference => false;
        public bool IsDynamicBlock => false;
        public BlockScaling BlockScaling { get; set; }
        public UnitsValue Units { get; set; }
        public ObjectId AppendEntity(Entity entity)
        {
            if (entity.ObjectId.IsNull) Database.AddObject(entity, ObjectId);
            else entity.OwnerId = ObjectId;
            entity.BlockId = ObjectId;
            if (entity.Annotative == AnnotativeStates.True && entity.AnnoScales.Count == 0 && Database.Cannoscale != null) entity.AddContext(Database.Cannoscale); // a new annotative object gets CANNOSCALE
            Entities.Add(entity.ObjectId);
            (entity as BlockReference)?.Register();
            Database.RaiseObjectAppended(entity);
            return entity.ObjectId;
        }
        /// <summary>
        /// Both flags are ignored in this stub, which returns only the references registered on
        /// this record. In AutoCAD, passing false for directOnly also returns nested references.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) => new ObjectIdCollection(References.Where(r => !r.IsErased).ToArray());
        public BlockTableRecordEnumerator GetEnumerator() => new BlockTableRecordEnumerator(Entities.Where(e => !e.IsErased).ToList());
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public BlockTableRecord IncludingErased => this;
    }
    public enum BlockScaling { Any = 0, Uniform = 1 }
    public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

    public class BlockTableRecordEnumerator : ListEnumerator<ObjectId> { internal BlockTableRecordEnumerator(List<ObjectId> ids) : base(ids) { } }

    public class Layout : DBObject
    {
        public Point2d PlotOrigin { get; set; }
        public Extents2d PlotPaperMargins { get; set; }
        public PlotPaperUnit PlotPaperUnits { get; set; } = PlotPaperUnit.Millimeters;
        public PlotRotation PlotRotation { get; set; }
        public string LayoutName { get; set; }
        internal ObjectId BlockTableRecordId { get; set; }
        /// <summary>The sheet (mm, as the paper lies unturned).</summary>
        internal Point2d PaperSize;
        /// <summary>The sheet in paper-space units, turned as plotted, the printable area's lower-left corner at the plot origin.</summary>
        internal Extents2d Limits
        {
            get
            {
                var m = PlotPaperMargins; double u = PlotPaperUnits == PlotPaperUnit.Inches ? 25.4 : 1;
                bool turned = PlotRotation == PlotRotation.Degrees090 || PlotRotation == PlotRotation.Degrees270;
                var near = PlotRotation == PlotRotation.Degrees000 ? m.MinPoint : PlotRotation == PlotRotation.Degrees180 ? m.MaxPoint
                    : PlotRotation == PlotRotation.Degrees090 ? new Point2d(m.MinPoint.Y, m.MinPoint.X) : new Point2d(m.MaxPoint.Y, m.MaxPoint.X);
                var min = PlotOrigin - (near - Point2d.Origin) / u;
                return new Extents2d(min, min + (turned ? new Vector2d(PaperSize.Y, PaperSize.X) : PaperSize - Point2d.Origin) / u);
            }
        }
    }

    /// <summary>
    /// A transaction resolves ids to objects and remembers what it added; Abort (or Dispose before Commit)
    /// takes those objects out of the database again.
    /// </summary>
    public class Transaction : DisposableWrapper
    {
        readonly TransactionManager _tm;
        internal readonly List<DBObject> Added = new List<DBObject>();
        internal readonly List<DBObject> Opened = new List<DBObject>();
        bool _done;
        internal Transaction(TransactionManager tm) { _tm = tm; }
        public TransactionManager TransactionManager => _tm;
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);
        /// <summary>
        /// forceOpenOnLockedLayer is ignored in this stub, and an object on a locked layer opens
        /// for write without error, which AutoCAD refuses unless the flag is set.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
            if (id.IsErased && !openErased) throw new Exception(ErrorStatus.WasErased);
            var o = id.Obj;
            o.Mode = mode;
            if (mode == OpenMode.ForWrite && !Opened.Contains(o)) Opened.Add(o);
            return o;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) { Added.Add(obj); obj.IsNewObject = true; } }
        public void Commit()
        {
            if (_done) return; _done = true;
            foreach (var o in Added) o.IsNewObject = false;
            foreach (var o in Opened) if (!o.IsErased && !Added.Contains(o)) o.RaiseModified();
            _tm.End(this);
        }
        /// <summary>
        /// This stub only takes the added objects out again. Changes made to objects opened for
        /// write stay in place, whereas AutoCAD's abort undoes them as well.
        /// </summary>
        public void Abort()
        {
            if (_done) return; _done = true;
            for (int i = Added.Count - 1; i >= 0; i--) Added[i].Database?.Unadd(Added[i]);
            _tm.End(this);
        }
        public override void Dispose() { if (!_done) Abort(); base.Dispose(); }
    }
    public class OpenCloseTransaction : Transaction
    {
        public OpenCloseTransaction() : base(TransactionManager.ForOpenClose) { TransactionManager.ForOpenClose.Started(this); }
    }

    public class TransactionManager : RXObject
    {
        internal static readonly TransactionManager ForOpenClose = new TransactionManager(null);
        readonly List<Transaction> _stack = new List<Transaction>();
        internal TransactionManager(Database db) { Database = db; }
        internal Database Database { get; }
        public Transaction StartTransaction() { var t = new Transaction(this); _stack.Add(t); return t; }
        public OpenCloseTransaction StartOpenCloseTransaction() => new OpenCloseTransaction();
        public Transaction TopTransaction => _stack.LastOrDefault();
        internal void End(Transaction t) { _stack.Remove(t); }
        internal void Started(Transaction t) => _stack.Add(t);
        internal bool Holds(DBObject o) => _stack.Any(t => t.Opened.Contains(o));
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);
        /// <summary>
        /// This stub opens the object even when no transaction is running and does not record it in
        /// any transaction. AutoCAD throws when there is no active transaction.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull) throw new Exception(ErrorStatus.NullObjectId);
            if (id.IsErased && !openErased) throw new Exception(ErrorStatus.WasErased);
            id.Obj.Mode = mode;
            return id.Obj;
        }
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction?.AddNewlyCreatedDBObject(obj, add);
        /// <summary>
        /// An empty body in this stub, so no graphics update is queued.
        /// </summary>
        public void QueueForGraphicsFlush() { }
    }
}
