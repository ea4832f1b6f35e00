// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): Entity, the overrules that act on it,
// and grips. Each public entity call goes to the overrule that applies, whose base call reaches the entity's own behaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1,
        LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9, LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18,
        LineWeight020 = 20, LineWeight025 = 25, LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50,
        LineWeight053 = 53, LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200, LineWeight211 = 211
    }
    public enum AnnotativeStates { NotApplicable = 0, False = 1, True = 2 }
    public enum Intersect { OnBothOperands = 0, ExtendThis = 1, ExtendArgument = 2, ExtendBoth = 3 }
    [Flags] public enum ObjectSnapModes { ModeEnd = 1, ModeMid = 2, ModeCenter = 4, ModeNode = 8, ModeQuad = 16, ModeIns = 64, ModePerpendicular = 128, ModeTangent = 256, ModeNear = 512 }
    [Flags] public enum GetGripPointsFlags { GripPointsOnly = 1, CheckGripPointsDelta = 2, GlobalGrips = 4 }
    [Flags] public enum MoveGripPointsFlags { Osnapped = 1, Polar = 2, Otrack = 4, Zdir = 8, Keyboard = 16, DragDropOrPasteOrMove = 32 }
    public enum GripStatus { GripsDone = 0, GripsToBeDeleted = 1, DimFocusChanged = 2, GripStart = 3, GripEnd = 4, GripAbort = 5 }

    public struct Extents3d
    {
        public Extents3d(Point3d min, Point3d max) { MinPoint = min; MaxPoint = max; }
        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }
        public void AddPoint(Point3d p)
        {
            if (MinPoint == Point3d.Origin && MaxPoint == Point3d.Origin && !_set) { MinPoint = MaxPoint = p; _set = true; return; }
            _set = true;
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }
        bool _set;
        public void AddExtents(Extents3d e) { AddPoint(e.MinPoint); AddPoint(e.MaxPoint); }
        public void TransformBy(Matrix3d m)
        {
            var a = MinPoint; var b = MaxPoint; var e = new Extents3d();
            foreach (var p in new[] { new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(a.X, b.Y, a.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z), new Point3d(b.X, a.Y, b.Z) })
                e.AddPoint(p.TransformBy(m));
            this = e;
        }
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public class GripData : RXObject
    {
        public enum DrawType { WarmGrip = 0, HoverGrip = 1, HotGrip = 2, DragImageGrip = 3 }
        public enum ReturnValue { ReturnOK = 0, GripHotToWarm = 1, GetNewGripPoints = 2, ReturnBadInput = 3 }
        [Flags] public enum Context { None = 0, MultiHotGrip = 1 }
        public Point3d GripPoint { get; set; }
        public Point3d? AlternateBasePoint { get; set; }
        public bool SkipWhenShared { get; set; }
        public virtual bool ViewportDraw(ViewportDraw worldDraw, ObjectId entityId, DrawType type, Point3d? imageGripPoint, int gripSizeInPixels) => false;
        public virtual ReturnValue OnHotGrip(ObjectId entityId, Context contextFlags) => ReturnValue.ReturnOK;
    }

    public class GripDataCollection : IEnumerable
    {
        readonly List<GripData> _items = new List<GripData>();
        public int Count => _items.Count;
        public GripData this[int i] { get => _items[i]; set => _items[i] = value; }
        public int Add(GripData g) { _items.Add(g); return _items.Count - 1; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>Every drawn object. The virtual Sub… members are its own behaviour, reached by an overrule's base call.</summary>
    public abstract class Entity : DBObject
    {
        ObjectId _layerId, _linetypeId;
        string _layer = "0", _linetype = "ByLayer";

        public ObjectId BlockId { get; internal set; }
        public string BlockName => (BlockId.Obj as BlockTableRecord)?.Name;
        public string Layer
        {
            get => _layerId.Obj is LayerTableRecord l ? l.Name : _layer;
            set
            {
                _layer = value;
                var db = Database ?? HostDatabase;
                var t = db?.LayerTableId.Obj as SymbolTable;
                _layerId = t?.Find(value)?.ObjectId ?? (t == null ? ObjectId.Null : throw new Exception(ErrorStatus.KeyNotFound, value));
            }
        }
        public ObjectId LayerId { get => _layerId; set { _layerId = value; if (value.Obj is LayerTableRecord l) _layer = l.Name; } }
        public string Linetype
        {
            get => _linetypeId.Obj is LinetypeTableRecord l ? l.Name : _linetype;
            set
            {
                _linetype = value;
                var t = (Database ?? HostDatabase)?.LinetypeTableId.Obj as SymbolTable;
                _linetypeId = t?.Find(value)?.ObjectId ?? (t == null ? ObjectId.Null : throw new Exception(ErrorStatus.KeyNotFound, value));
            }
        }
        public ObjectId LinetypeId { get => _linetypeId; set { _linetypeId = value; if (value.Obj is LinetypeTableRecord l) _linetype = l.Name; } }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = value == 256 ? Color.FromColorIndex(ColorMethod.ByLayer, 256) : value == 0 ? Color.FromColorIndex(ColorMethod.ByBlock, 0) : Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public EntityColor EntityColor => Color.EntityColor;
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public bool Visible { get; set; } = true;

        /// <summary>The database of the active document, for entities that belong to none yet.</summary>
        internal static Func<Database> ActiveDatabase;
        static Database HostDatabase => ActiveDatabase?.Invoke();

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostDatabase);
        public void SetDatabaseDefaults(Database db)
        {
            if (db == null) return;
            LayerId = db.Clayer; LinetypeId = db.Celtype; LinetypeScale = db.Celtscale;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); LineWeight = LineWeight.ByLayer;
            SubSetDatabaseDefaults(db);
        }
        protected internal virtual void SubSetDatabaseDefaults(Database db) { }
        public void SetPropertiesFrom(Entity e)
        {
            _layer = e._layer; _layerId = e._layerId; _linetype = e._linetype; _linetypeId = e._linetypeId;
            Color = e.Color; LinetypeScale = e.LinetypeScale; LineWeight = e.LineWeight; Visible = e.Visible;
        }
        internal override void TranslateIds(Func<ObjectId, ObjectId> map)
        {
            _layerId = map(_layerId); _linetypeId = map(_linetypeId);
            SubTranslateIds(map);
        }
        protected internal virtual void SubTranslateIds(Func<ObjectId, ObjectId> map) { }

        // ---- drawing ----
        internal override bool DispatchWorldDraw(WorldDraw wd)
        {
            var ov = Overrule.Find<DrawableOverrule>(this);
            return ov != null ? Overrule.Run(ov, this, () => ov.WorldDraw(this, wd)) : SubWorldDraw(wd);
        }
        internal override void DispatchViewportDraw(ViewportDraw vd)
        {
            var ov = Overrule.Find<DrawableOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.ViewportDraw(this, vd)); else SubViewportDraw(vd);
        }

        // ---- transforms ----
        public void TransformBy(Matrix3d transform)
        {
            var ov = Overrule.Find<TransformOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.TransformBy(this, transform)); else OwnTransformBy(transform);
        }
        /// <summary>The entity's own transform; as in AutoCAD its XData 1011 (position), 1012 (displacement), 1013 (direction),
        /// 1041 (distance) and 1042 (scale factor) follow the matrix.</summary>
        internal void OwnTransformBy(Matrix3d m)
        {
            SubTransformBy(m);
            if (RawXData == null) return;
            double s = m.GetScale();
            RawXData = new ResultBuffer(RawXData.AsArray().Select(tv =>
                tv.TypeCode == 1011 ? new TypedValue(1011, ((Point3d)tv.Value).TransformBy(m))
                : tv.TypeCode == 1012 ? new TypedValue(1012, Point3d.Origin + ((Point3d)tv.Value - Point3d.Origin).TransformBy(m))
                : tv.TypeCode == 1013 ? new TypedValue(1013, Point3d.Origin + ((Point3d)tv.Value - Point3d.Origin).TransformBy(m).GetNormal())
                : tv.TypeCode == 1041 || tv.TypeCode == 1042 ? new TypedValue(tv.TypeCode, (double)tv.Value * s) : tv).ToArray());
        }
        public Entity GetTransformedCopy(Matrix3d transform)
        {
            var ov = Overrule.Find<TransformOverrule>(this);
            return ov != null ? Overrule.Run(ov, this, () => ov.GetTransformedCopy(this, transform)) : SubGetTransformedCopy(transform);
        }
        public void Explode(DBObjectCollection entitySet)
        {
            var ov = Overrule.Find<TransformOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.Explode(this, entitySet)); else SubExplode(entitySet);
        }
        protected internal virtual void SubTransformBy(Matrix3d transform) { }
        protected internal virtual Entity SubGetTransformedCopy(Matrix3d transform) { var c = (Entity)Clone(); c.TransformBy(transform); return c; }
        protected internal virtual void SubExplode(DBObjectCollection entitySet) { throw new Exception(ErrorStatus.NotApplicable); }

        // ---- grips ----
        public void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            var ov = Overrule.Find<GripOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.GetGripPoints(this, grips, curViewUnitSize, gripSize, curViewDir, bitFlags));
            else SubGetGripPoints(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }
        public void GetGripPoints(Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
        {
            var ov = Overrule.Find<GripOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.GetGripPoints(this, gripPoints, snapModes, geometryIds));
            else foreach (var p in GripPointsOf()) gripPoints.Add(p);
        }
        public void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            var ov = Overrule.Find<GripOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.MoveGripPointsAt(this, grips, offset, bitFlags));
            else SubMoveGripPointsAt(grips, offset, bitFlags);
        }
        public void MoveGripPointsAt(IntegerCollection indices, Vector3d offset)
        {
            var ov = Overrule.Find<GripOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.MoveGripPointsAt(this, indices, offset));
            else SubMoveGripPointsAt(indices, offset);
        }
        public void OnGripStatusChanged(GripStatus status)
        {
            var ov = Overrule.Find<GripOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.OnGripStatusChanged(this, status));
        }
        /// <summary>The entity's own grip points, in order.</summary>
        protected internal virtual Point3d[] GripPointsOf() => new Point3d[0];
        protected internal virtual void SubGetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            foreach (var p in GripPointsOf()) grips.Add(new GripData { GripPoint = p });
        }
        protected internal virtual void SubMoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            var pts = GripPointsOf();
            var idx = new IntegerCollection();
            foreach (GripData g in grips) { int i = Array.FindIndex(pts, p => p.IsEqualTo(g.GripPoint)); if (i >= 0) idx.Add(i); }
            SubMoveGripPointsAt(idx, offset);
        }
        protected internal virtual void SubMoveGripPointsAt(IntegerCollection indices, Vector3d offset) { }

        // ---- snaps, extents, list ----
        public void GetObjectSnapPoints(ObjectSnapModes snapMode, int gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
        {
            var ov = Overrule.Find<OsnapOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.GetObjectSnapPoints(this, snapMode, new IntPtr(gsSelectionMark), pickPoint, lastPoint, viewTransform, snapPoints, geometryIds));
            else SubGetObjectSnapPoints(snapMode, pickPoint, lastPoint, snapPoints);
        }
        /// <summary>
        /// This default serves only the endpoint mode, from the grip points; midpoint, center,
        /// quadrant, perpendicular, tangent and nearest add nothing here, unlike AutoCAD's
        /// entities, and the view transform and geometry ids are not used.
        /// </summary>
        protected internal virtual void SubGetObjectSnapPoints(ObjectSnapModes snapMode, Point3d pickPoint, Point3d lastPoint, Point3dCollection snapPoints)
        {
            if ((snapMode & ObjectSnapModes.ModeEnd) != 0) foreach (var p in GripPointsOf()) snapPoints.Add(p);
        }
        public Extents3d GeometricExtents
        {
            get
            {
                var ov = Overrule.Find<GeometryOverrule>(this);
                return ov != null ? Overrule.Run(ov, this, () => ov.GetGeomExtents(this)) : SubGetGeomExtents();
            }
        }
        public Extents3d? Bounds { get { try { return GeometricExtents; } catch { return null; } } }
        protected internal virtual Extents3d SubGetGeomExtents()
        {
            var pts = ExtentPoints().ToList();
            if (pts.Count == 0) throw new Exception(ErrorStatus.InvalidInput);
            var e = new Extents3d(pts[0], pts[0]);
            foreach (var p in pts) e.AddPoint(p);
            return e;
        }
        protected internal virtual IEnumerable<Point3d> ExtentPoints() => GripPointsOf();
        public void List()
        {
            var ov = Overrule.Find<PropertiesOverrule>(this);
            if (ov != null) Overrule.Run(ov, this, () => ov.List(this)); else SubList();
        }
        /// <summary>
        /// Writes a single line of type name, layer and handle, whereas AutoCAD's listing also
        /// gives the entity's geometry and other properties.
        /// </summary>
        protected internal virtual void SubList() => Autodesk.AutoCAD.ApplicationServices.HostOutput.Write(ListText());
        internal string ListText() => GetType().Name.ToUpperInvariant() + "  Layer: \"" + Layer + "\"  Handle = " + Handle + "\n";

        /// <summary>
        /// The intersect type and both markers are ignored, so nothing is extended and only points
        /// lying on both outlines as drawn are found; in AutoCAD, ExtendThis, ExtendArgument and
        /// ExtendBoth extend the curves before intersecting.
        /// </summary>
        public virtual void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker)
        {
            var a = Curves.Of(this); var b = Curves.Of(entityPointer);
            foreach (var ca in a) foreach (var cb in b)
                {
                    var r = ca.IntersectWith(cb);
                    if (r != null) foreach (var p in r) if (!points.Contains(p)) points.Add(p);
                }
        }
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Point3dCollection points, int thisGraphicSystemMarker, int otherGraphicSystemMarker) =>
            IntersectWith(entityPointer, intersectType, points, new IntPtr(thisGraphicSystemMarker), new IntPtr(otherGraphicSystemMarker));
        /// <summary>
        /// The projection plane is ignored here; AutoCAD projects both entities onto it before
        /// intersecting.
        /// </summary>
        public void IntersectWith(Entity entityPointer, Intersect intersectType, Plane projectionPlane, Point3dCollection points, IntPtr thisGraphicSystemMarker, IntPtr otherGraphicSystemMarker) =>
            IntersectWith(entityPointer, intersectType, points, thisGraphicSystemMarker, otherGraphicSystemMarker);
        /// <summary>The entity's outline as geometry curves (for intersections).</summary>
        internal protected virtual IEnumerable<Curve3d> Outline() => Enumerable.Empty<Curve3d>();

        /// <summary>
        /// Unless a subclass overrides it, this always gives the world XY plane through the origin,
        /// unlike AutoCAD, which returns the plane the entity actually lies in.
        /// </summary>
        public virtual Plane GetPlane() => new Plane(Point3d.Origin, Vector3d.ZAxis);
        /// <summary>Every entity of the stand-in lies in one plane.</summary>
        public bool IsPlanar => true;
        /// <summary>The annotation scales (by name) an annotative entity supports; a new list on each change, so clones don't share it.</summary>
        internal List<string> AnnoScales = new List<string>();
        public bool HasContext(ObjectContext context) => context is AnnotationScale && AnnoScales.Contains(context.Name);
        public void AddContext(ObjectContext context) { if (!HasContext(context) && context is AnnotationScale) AnnoScales = new List<string>(AnnoScales) { context.Name }; }
    }

    internal static class Curves
    {
        internal static IEnumerable<Curve3d> Of(Entity e) => e.Outline();
    }

    public abstract class TransformOverrule : Overrule
    {
        public virtual void TransformBy(Entity entity, Matrix3d transform) => entity.OwnTransformBy(transform);
        public virtual Entity GetTransformedCopy(Entity entity, Matrix3d transform) => entity.SubGetTransformedCopy(transform);
        public virtual void Explode(Entity entity, DBObjectCollection entitySet) => entity.SubExplode(entitySet);
        public virtual bool CloneMeForDragging(Entity entity) => true;
        public virtual bool HideMeForDragging(Entity entity) => true;
    }
    public abstract class GripOverrule : Overrule
    {
        public virtual void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags) =>
            entity.SubGetGripPoints(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        public virtual void GetGripPoints(Entity entity, Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds) { foreach (var p in entity.GripPointsOf()) gripPoints.Add(p); }
        public virtual void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags) => entity.SubMoveGripPointsAt(grips, offset, bitFlags);
        public virtual void MoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset) => entity.SubMoveGripPointsAt(indices, offset);
        public virtual void GetStretchPoints(Entity entity, Point3dCollection stretchPoints) { foreach (var p in entity.GripPointsOf()) stretchPoints.Add(p); }
        public virtual void MoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset) => entity.SubMoveGripPointsAt(indices, offset);
        public virtual void OnGripStatusChanged(Entity entity, GripStatus status) { }
    }
    public abstract class ObjectOverrule : Overrule
    {
        public virtual void Close(DBObject dbObject) { }
        public virtual DBObject DeepClone(DBObject dbObject, DBObject ownerObject, IdMapping idMap, bool isPrimary) => dbObject.SubDeepClone(ownerObject, idMap, isPrimary);
        public virtual DBObject WblockClone(DBObject dbObject, RXObject ownerObject, IdMapping idMap, bool isPrimary) => dbObject.SubWblockClone(ownerObject, idMap, isPrimary);
        public virtual void Erase(DBObject dbObject, bool erasing) { }
        public virtual void Open(DBObject dbObject, OpenMode mode) { }
        public virtual void Cancel(DBObject dbObject) { }
    }
    public abstract class PropertiesOverrule : Overrule
    {
        public virtual Guid GetClassID(DBObject dbObject) => Guid.Empty;
        public virtual void List(Entity entity) => entity.SubList();
    }
    public abstract class OsnapOverrule : Overrule
    {
        public virtual void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds) =>
            entity.SubGetObjectSnapPoints(snapMode, pickPoint, lastPoint, snapPoints);
        public virtual bool IsContentSnappable(Entity entity) => false;
    }
    public abstract class GeometryOverrule : Overrule
    {
        public virtual Extents3d GetGeomExtents(Entity entity) => entity.SubGetGeomExtents();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Text form of a line weight: ByLayer, ByBlock, Default, or millimetres ("0.25 mm").</summary>
    public class LineWeightConverter : System.ComponentModel.TypeConverter
    {
        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType) => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);
        public override object ConvertTo(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value is LineWeight lw)
                return lw == LineWeight.ByLayer ? "ByLayer" : lw == LineWeight.ByBlock ? "ByBlock" : lw == LineWeight.ByLineWeightDefault ? "Default"
                    : ((int)lw / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " mm";
            return base.ConvertTo(context, culture, value, destinationType);
        }
        public override object ConvertFrom(System.ComponentModel.ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value is string s)
            {
                s = s.Trim();
                if (s.Equals("ByLayer", StringComparison.OrdinalIgnoreCase)) return LineWeight.ByLayer;
                if (s.Equals("ByBlock", StringComparison.OrdinalIgnoreCase)) return LineWeight.ByBlock;
                if (s.Equals("Default", StringComparison.OrdinalIgnoreCase)) return LineWeight.ByLineWeightDefault;
                if (Enum.TryParse(s, out LineWeight named)) return named;
                var mm = double.Parse(s.Replace("mm", "").Trim(), System.Globalization.CultureInfo.InvariantCulture);
                return (LineWeight)(int)Math.Round(mm * 100);
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
