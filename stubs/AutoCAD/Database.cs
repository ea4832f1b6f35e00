// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the Database, seeded as a new drawing
// is, with its events, system variables, cloning between databases and linetype files. Written from the Telrarex plug-in's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Database : RXObject
    {
        long _nextHandle = 0x20;
        internal readonly List<DBObject> Objects = new List<DBObject>();

        public static event EventHandler DatabaseConstructed;
        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;
        public event DatabaseIOEventHandler BeginSave;
        public event DatabaseIOEventHandler SaveComplete;
        public event EventHandler AbortSave;
        public event IdMappingEventHandler BeginDeepCloneTranslation;
        public event IdMappingEventHandler BeginDeepClone;
        public event IdMappingEventHandler DeepCloneEnded;
        public event EventHandler DatabaseToBeDestroyed;
        public event EventHandler InitialDwgFileOpenComplete;
        public event ProxyResurrectionCompletedEventHandler ProxyResurrectionCompleted;

        /// <summary>
        /// noDocument is ignored here. In AutoCAD it keeps the new database from being tied to the
        /// current document.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            UnmanagedObject = DBObject.NewPtr(this);
            if (buildDefaultDrawing) Seed();
            DatabaseConstructed?.Invoke(this, EventArgs.Empty);
        }

        void Seed()
        {
            T AddRoot<T>() where T : DBObject, new() { var t = new T(); AddObject(t, ObjectId.Null); return t; }
            var bt = AddRoot<BlockTable>(); BlockTableId = bt.ObjectId;
            LayerTableId = AddRoot<LayerTable>().ObjectId;
            TextStyleTableId = AddRoot<TextStyleTable>().ObjectId;
            LinetypeTableId = AddRoot<LinetypeTable>().ObjectId;
            DimStyleTableId = AddRoot<DimStyleTable>().ObjectId;
            RegAppTableId = AddRoot<RegAppTable>().ObjectId;
            var nod = AddRoot<DBDictionary>(); NamedObjectsDictionaryId = nod.ObjectId;
            MLeaderStyleDictionaryId = nod.SetAt("ACAD_MLEADERSTYLE", new DBDictionary());
            TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", new DBDictionary());
            var ms = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            bt.Add(ms); CurrentSpaceId = ms.ObjectId;
            var ps = new BlockTableRecord { Name = BlockTableRecord.PaperSpace }; bt.Add(ps);
            // the layouts: Model, and one sheet, ISO A3 landscape with the printer's margins
            var layouts = new DBDictionary(); LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", layouts);
            layouts.SetAt("Model", new Layout { LayoutName = "Model", BlockTableRecordId = ms.ObjectId });
            layouts.SetAt("Layout1", new Layout { LayoutName = "Layout1", BlockTableRecordId = ps.ObjectId, PaperSize = new Point2d(420, 297), PlotPaperMargins = new Extents2d(5, 10, 5, 10) });
            var lt = (SymbolTable)LinetypeTableId.Obj;
            foreach (var n in new[] { "ByBlock", "ByLayer", "Continuous" }) lt.Add(new LinetypeTableRecord { Name = n });
            Celtype = lt["ByLayer"];
            var layer0 = new LayerTableRecord { Name = "0", LinetypeObjectId = lt["Continuous"] };
            ((SymbolTable)LayerTableId.Obj).Add(layer0); Clayer = layer0.ObjectId;
            var st = new TextStyleTableRecord { Name = "Standard" }; ((SymbolTable)TextStyleTableId.Obj).Add(st); Textstyle = st.ObjectId;
            var ds = new DimStyleTableRecord { Name = "Standard", Dimtxsty = st.ObjectId }; ((SymbolTable)DimStyleTableId.Obj).Add(ds); Dimstyle = ds.ObjectId;
            ((SymbolTable)RegAppTableId.Obj).Add(new RegAppTableRecord { Name = "ACAD" });
            var mls = new MLeaderStyle { Name = "Standard" }; ((DBDictionary)MLeaderStyleDictionaryId.Obj).SetAt("Standard", mls); MLeaderstyle = mls.ObjectId;
            var ts = new TableStyle { Name = "Standard" }; ((DBDictionary)TableStyleDictionaryId.Obj).SetAt("Standard", ts); Tablestyle = ts.ObjectId;
        }

        /// <summary>Gives an object its id and handle in this database.</summary>
        internal void AddObject(DBObject obj, ObjectId owner)
        {
            obj.Database = this;
            obj.Handle = new Handle(_nextHandle++);
            obj.ObjectId = new ObjectId(new IdSlot { Obj = obj });
            obj.OwnerId = owner;
            Objects.Add(obj);
        }
        /// <summary>Takes an object that a transaction added back out (Abort).</summary>
        internal void Unadd(DBObject obj)
        {
            if (obj.OwnerId.Obj is BlockTableRecord btr) btr.Entities.Remove(obj.ObjectId);
            if (obj.OwnerId.Obj is SymbolTable st) st.Records.Remove(obj.ObjectId);
            if (obj.OwnerId.Obj is DBDictionary d) d.Remove(obj.ObjectId);
            Objects.Remove(obj);
            obj.IsErased = true;
        }
        internal void RaiseObjectAppended(DBObject obj) => ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectErased(DBObject obj, bool erased) => ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; private set; }
        public ObjectId LayerTableId { get; private set; }
        public ObjectId TextStyleTableId { get; private set; }
        public ObjectId LinetypeTableId { get; private set; }
        public ObjectId DimStyleTableId { get; private set; }
        public ObjectId RegAppTableId { get; private set; }
        public ObjectId NamedObjectsDictionaryId { get; private set; }
        public ObjectId MLeaderStyleDictionaryId { get; private set; }
        public ObjectId TableStyleDictionaryId { get; private set; }
        internal ObjectId LayoutDictionaryId { get; private set; }
        public ObjectId CurrentSpaceId { get; set; }
        public string Filename { get; private set; } = "";

        // System variables kept by the drawing.
        public ObjectId Clayer { get; set; }
        public ObjectId Celtype { get; set; }
        public ObjectId Textstyle { get; set; }
        public ObjectId Dimstyle { get; set; }
        public ObjectId MLeaderstyle { get; set; }
        public ObjectId Tablestyle { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        public bool Orthomode { get; set; }
        public bool TileMode { get; set; } = true;
        public double Celtscale { get; set; } = 1;
        public Point3d Ucsorg { get; set; } = Point3d.Origin;
        public Vector3d Ucsxdir { get; set; } = Vector3d.XAxis;
        public Vector3d Ucsydir { get; set; } = Vector3d.YAxis;
        /// <summary>The paper-space limits: the sheet of the layout that paper space belongs to.</summary>
        public Point2d Plimmin => PaperLayout?.Limits.MinPoint ?? Point2d.Origin;
        public Point2d Plimmax => PaperLayout?.Limits.MaxPoint ?? Point2d.Origin;
        Layout PaperLayout => LayoutDictionaryId.Obj is DBDictionary d ? d.Entries.Values.Select(i => i.Obj as Layout)
            .FirstOrDefault(l => (l?.BlockTableRecordId.Obj as BlockTableRecord)?.Name == BlockTableRecord.PaperSpace) : null;
        public Point3d Insbase { get; set; }
        public bool DisableUndoRecording(bool disable) { var was = !UndoRecording; UndoRecording = !disable; return was; }
        public bool UndoRecording { get; set; } = true;
        public AnnotationScale Cannoscale { get => ObjectContextManager.Scales.CurrentContext as AnnotationScale; set => ObjectContextManager.Scales.CurrentContext = value; }
        public ObjectContextManager ObjectContextManager { get; } = new ObjectContextManager();

        public override void Dispose()
        {
            if (!IsDisposed) DatabaseToBeDestroyed?.Invoke(this, EventArgs.Empty);
            base.Dispose();
        }

        // ---- files ----
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            fileName = HostFiles.Resolve(fileName);
            if (!File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound, fileName);
            DwgFile.Read(this, fileName);
            Filename = fileName;
            InitialDwgFileOpenComplete?.Invoke(this, EventArgs.Empty);
        }
        public void SaveAs(string fileName, DwgVersion version)
        {
            fileName = HostFiles.Resolve(fileName);
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            // The version argument is ignored here. AutoCAD writes the file in the DwgVersion that
            // is asked for.
            try { DwgFile.Write(this, fileName); }
            catch { AbortSave?.Invoke(this, EventArgs.Empty); throw; }
            Filename = fileName;
            SaveComplete?.Invoke(this, new DatabaseIOEventArgs(fileName));
        }

        /// <summary>Loads the named linetypes ("*" for all) from a .lin file found on the support path.</summary>
        public void LoadLineTypeFile(string ltypeName, string fileName)
        {
            var path = HostFiles.FindSupportFile(fileName) ?? throw new Exception(ErrorStatus.FileNotFound, fileName);
            var table = (LinetypeTable)LinetypeTableId.Obj;
            LinetypeTableRecord rec = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("*"))
                {
                    var comma = line.IndexOf(',');
                    var name = comma < 0 ? line.Substring(1) : line.Substring(1, comma - 1);
                    rec = null;
                    if ((ltypeName == "*" || string.Equals(ltypeName, name, StringComparison.OrdinalIgnoreCase)) && !table.Has(name))
                    {
                        rec = new LinetypeTableRecord { Name = name, AsciiDescription = comma < 0 ? "" : line.Substring(comma + 1) };
                        table.Add(rec);
                    }
                }
                else if (rec != null && line.StartsWith("A,", StringComparison.OrdinalIgnoreCase))
                {
                    var dashes = line.Substring(2).Split(',').Select(s => double.Parse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    rec.NumDashes = dashes.Length;
                    for (int i = 0; i < dashes.Length; i++) rec.SetDashLengthAt(i, dashes[i]);
                    rec.PatternLength = dashes.Sum(Math.Abs);
                }
            }
            if (ltypeName != "*" && !table.Has(ltypeName)) throw new Exception(ErrorStatus.KeyNotFound, ltypeName);
        }

        // ---- cloning between databases ----
        public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, bool deferTranslation) =>
            CloneTo(identifiers, id, mapping, cloning, DeepCloneType.WblockObjects);
        void CloneTo(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, DuplicateRecordCloning cloning, DeepCloneType context)
        {
            var dest = id.Database;
            mapping.OriginalDatabase = this; mapping.DestinationDatabase = dest; mapping.DuplicateRecordCloning = cloning;
            mapping.DeepCloneContext = context;
            if (!mapping.Contains(NamedObjectsDictionaryId)) mapping.Add(new IdPair(NamedObjectsDictionaryId, dest.NamedObjectsDictionaryId, false)); // merged, not copied
            dest.BeginDeepClone?.Invoke(dest, new IdMappingEventArgs(mapping));
            foreach (ObjectId src in identifiers) Cloner.CloneInto(src, id.Obj, mapping, cloning);
            dest.BeginDeepCloneTranslation?.Invoke(dest, new IdMappingEventArgs(mapping));
            dest.DeepCloneEnded?.Invoke(dest, new IdMappingEventArgs(mapping));
        }
        /// <summary>WBLOCK of objects: a new drawing holding their copies.</summary>
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            var dest = new Database(true, true) { Insbase = basePoint };
            CloneTo(outObjIds, dest.CurrentSpaceId, new IdMapping(), DuplicateRecordCloning.Ignore, DeepCloneType.Wblock);
            return dest;
        }
        /// <summary>INSERT of a drawing: its model space becomes a new block of this one, based at its Insbase.</summary>
        public ObjectId Insert(string blockName, Database dataBase, bool preserveSourceDatabase)
        {
            var btr = new BlockTableRecord { Name = blockName, Origin = dataBase.Insbase };
            ((SymbolTable)BlockTableId.Obj).Add(btr);
            var ids = new ObjectIdCollection(((BlockTableRecord)dataBase.CurrentSpaceId.Obj).Entities.Where(e => !e.IsErased).ToArray());
            dataBase.CloneTo(ids, btr.ObjectId, new IdMapping(), DuplicateRecordCloning.Ignore, preserveSourceDatabase ? DeepCloneType.InsertCopy : DeepCloneType.Insert);
            return btr.ObjectId;
        }
        public void DeepCloneObjects(ObjectIdCollection identifiers, ObjectId id, IdMapping mapping, bool deferTranslation)
        {
            mapping.OriginalDatabase = this; mapping.DestinationDatabase = this; mapping.DeepCloneContext = DeepCloneType.Copy;
            BeginDeepClone?.Invoke(this, new IdMappingEventArgs(mapping));
            foreach (ObjectId src in identifiers) src.Obj.DeepClone(id.Obj, mapping, true);
            BeginDeepCloneTranslation?.Invoke(this, new IdMappingEventArgs(mapping));
            DeepCloneEnded?.Invoke(this, new IdMappingEventArgs(mapping));
        }
    }

    /// <summary>Copies objects of one database into another and points the copies' references at the target's records.</summary>
    internal static class Cloner
    {
        internal static ObjectId CloneInto(ObjectId src, DBObject owner, IdMapping map, DuplicateRecordCloning cloning)
        {
            if (src.IsNull) return src;
            if (map.Contains(src)) return map[src].Value;
            var dest = owner?.Database ?? map.DestinationDatabase;
            if (src.Database == dest) return src;
            var o = src.Obj;
            if (o is SymbolTableRecord rec)
            {
                var table = (SymbolTable)TableOf(dest, rec);
                var existing = rec is BlockTableRecord b && b.IsAnonymous ? null : table.Find(rec.Name);
                if (existing != null && cloning != DuplicateRecordCloning.Replace)
                {
                    map.Add(new IdPair(src, existing.ObjectId, false));
                    return existing.ObjectId;
                }
                var c = (SymbolTableRecord)rec.Clone();
                table.Add(c);
                map.Add(new IdPair(src, c.ObjectId, true));
                c.TranslateIds(x => CloneInto(x, null, map, cloning));
                if (rec is BlockTableRecord srcBtr)
                    foreach (var e in srcBtr.Entities.Where(e => !e.IsErased).ToList()) CloneInto(e, c, map, cloning);
                return c.ObjectId;
            }
            var copy = (DBObject)o.Clone();
            if (owner is BlockTableRecord btr && copy is Entity ent) { dest.AddObject(copy, btr.ObjectId); map.Add(new IdPair(src, copy.ObjectId, true)); copy.TranslateIds(x => CloneInto(x, null, map, cloning)); btr.AppendEntity(ent); }
            else
            {
                var dictOwner = owner as DBDictionary ?? (o.OwnerId.Obj is DBDictionary sd ? (DBDictionary)CloneInto(sd.ObjectId, null, map, cloning).Obj : null);
                // as for table records: an entry of that name the target dictionary has already is kept (unless Replace);
                // a dictionary kept so takes the entries it lacks
                if (dictOwner != null && o.OwnerId.Obj is DBDictionary named && cloning != DuplicateRecordCloning.Replace
                    && named.NameAt(src) is string key && dictOwner.Entries.TryGetValue(key, out var have) && have.Database == dest && !have.IsErased)
                {
                    map.Add(new IdPair(src, have, false));
                    if (o is DBDictionary from && have.Obj is DBDictionary into) foreach (var e in from.Entries.Values.Where(e => !e.IsErased).ToList()) CloneInto(e, into, map, cloning);
                    return have;
                }
                dest.AddObject(copy, dictOwner?.ObjectId ?? ObjectId.Null);
                map.Add(new IdPair(src, copy.ObjectId, true));
                if (dictOwner != null && o.OwnerId.Obj is DBDictionary srcDict) dictOwner.Entries[srcDict.NameAt(src)] = copy.ObjectId;
                copy.TranslateIds(x => CloneInto(x, null, map, cloning));
            }
            return copy.ObjectId;
        }
        static DBObject TableOf(Database db, SymbolTableRecord r)
        {
            switch (r)
            {
                case BlockTableRecord _: return db.BlockTableId.Obj;
                case LayerTableRecord _: return db.LayerTableId.Obj;
                case TextStyleTableRecord _: return db.TextStyleTableId.Obj;
                case LinetypeTableRecord _: return db.LinetypeTableId.Obj;
                case DimStyleTableRecord _: return db.DimStyleTableId.Obj;
                default: return db.RegAppTableId.Obj;
            }
        }
    }

    public class ObjectContext : RXObject
    {
        public string Name { get; set; }
    }
    public class AnnotationScale : ObjectContext
    {
        public double PaperUnits { get; set; } = 1;
        public double DrawingUnits { get; set; } = 1;
        public double Scale => PaperUnits / DrawingUnits;
    }
    public class ObjectContextCollection : RXObject, System.Collections.IEnumerable
    {
        internal readonly List<ObjectContext> Items = new List<ObjectContext>();
        public string Name => "ACDB_ANNOTATIONSCALES";
        public ObjectContext CurrentContext { get; set; }
        public void AddContext(ObjectContext context) => Items.Add(context);
        public ObjectContext GetContext(string name) => Items.FirstOrDefault(c => c.Name == name);
        public System.Collections.IEnumerator GetEnumerator() => Items.GetEnumerator();
    }
    public class ObjectContextManager : RXObject
    {
        internal readonly ObjectContextCollection Scales = new ObjectContextCollection();
        internal ObjectContextManager()
        {
            foreach (var (n, p, d) in new[] { ("1:1", 1.0, 1.0), ("1:2", 1.0, 2.0), ("1:5", 1.0, 5.0), ("1:10", 1.0, 10.0), ("1:20", 1.0, 20.0), ("1:50", 1.0, 50.0), ("1:100", 1.0, 100.0), ("2:1", 2.0, 1.0) })
                Scales.AddContext(new AnnotationScale { Name = n, PaperUnits = p, DrawingUnits = d });
            Scales.CurrentContext = Scales.Items[0];
        }
        public ObjectContextCollection GetContextCollection(string collectionName) => collectionName == "ACDB_ANNOTATIONSCALES" ? Scales : null;
    }
}
