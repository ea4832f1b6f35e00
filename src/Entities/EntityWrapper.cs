/*
 * Wraps an AutoCAD entity so that extra properties are kept in the entity's extended data, and
 * supplies default behaviour for the drawing, grip, object, transform, properties and snap
 * overrules. Properties marked with XPropertyAttribute are found by reflection and sorted by name.
 * SaveXProp writes them after a fixed header of class name, version and style id, and LoadXProp
 * reads them back in the same order. Loading is lazy: property accessors call OnProperty, which
 * runs LoadXProp once, and missing or unreadable data falls back to SetToDefault. Styles are
 * resolved through StyleManager and StyleDBManager, and the layer helpers read or create layers
 * inside open-close transactions.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using System.Diagnostics;
using Telrarex.Styles;
using Telrarex.Overrules;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using AcadException = Autodesk.AutoCAD.Runtime.Exception;
using Telrarex.UI;
using Autodesk.AutoCAD.GraphicsInterface;
using System.Linq;
using System.Reflection;
namespace Telrarex.Entities
{
    /// <summary>
    /// Subclasses add their own XProperty members and override CurrentVersion, Validate and the
    /// overrule methods. Each overrule method here forwards to the base implementation of the
    /// matching overrule, so the entity keeps its native behaviour unless a subclass changes it.
    /// </summary>
    public class EntityWrapper : IMoniker
    {
    /// <summary>
    /// Overrule that the region methods forward to. It stays null when the single-argument
    /// constructor is used, and each region method casts it to one specific overrule class, so
    /// those methods need an overrule of that class.
    /// </summary>
    private Overrule _overrule;
        /// <summary>
        /// Style read from XData, taken from the type's default style, or assigned through the
        /// Style setter; it is null when the stored style id is empty.
        /// </summary>
        private Style _style;
        /// <summary>
        /// Set only after LoadXProp returns normally, so a load that throws is attempted again on
        /// the next property access.
        /// </summary>
        private bool m_bLoaded = false;
        /// <summary>
        /// True while LoadXProp runs; OnProperty checks it to block re-entry, because the setters
        /// LoadXProp invokes call OnProperty themselves.
        /// </summary>
        private bool m_bLoading = false;
        // Флаг для определения, производится установка в стили подразумеваемых атрибутов,
        // а не загрузка из XData. Используется для того, чтобы не обновлять XData
        private bool m_bSetToDefaultContext = false;

        protected Entity _acadEnt;

        internal EntityWrapper(Entity acadEnt, Overrule overrule)
        {
            _acadEnt = acadEnt;
            _overrule = overrule;
        }

        internal EntityWrapper(Entity acadEnt)
        {
            _acadEnt = acadEnt;
        }

        public static EntityWrapper GetWrapper(Entity acadEnt)
        {
            return OverrulesHelper.GetWrapper(acadEnt, null);
        }

        /// <summary>
        /// An AutoCAD entity associated with an instance of this class
        /// </summary>
        public Entity BaseEntity { get { return _acadEnt; } }

        /// <summary>
        /// Written to XData under code 1071. Only the high byte is compared on load, so a change in
        /// the low byte alone still loads older data.
        /// </summary>
        public virtual int CurrentVersion
        {
            get { return 0; }
        }

        public string LayerName
        {
            get { return BaseEntity.Layer; }
            set
            {
                // Names starting with "*", such as the "*Current*" entry from
                // GetActiveDocumentLayers, are skipped. A name that is not in the layer table is
                // ignored without an error.
                if (!value.StartsWith("*"))
                {      // Ignore pseudolayers
                    ObjectId layerId = BaseEntity.LayerId;
                    Database db = BaseEntity.Database;
                    // The database is taken from the entity, then from its current layer id, then
                    // from the active document, so an entity not yet added to a drawing can still
                    // resolve layers.
                    if (db == null && !layerId.IsNull)
                    {
                        db = layerId.Database;
                    }
                    if (db == null)
                    {
                        Document doc = Application.DocumentManager.MdiActiveDocument;
                        db = doc.Database;
                    }
                    using (OpenCloseTransaction tr = new OpenCloseTransaction())
                    {
                        try
                        {
                            LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                            if (lt == null)
                            {
                                return;
                            }
                            if (lt.Has(value))
                            {
                                BaseEntity.LayerId = lt[value];
                            }
                        }
                        finally
                        {
                            // Commit runs in finally, so the transaction is committed even on the
                            // early return when the layer table cannot be read.
                            tr.Commit();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a layer named after the style to db if none exists; pseudolayer names starting with
        /// "*" are skipped.
        /// </summary>
        internal static void InitLayer(Database db, Style style)
        {
            string name = style.LayerName;
            if (!name.StartsWith("*"))
            {      // Ignore pseudolayers
                using (OpenCloseTransaction tr = new OpenCloseTransaction())
                {
                    try
                    {
                        // Opened for write from the start because a new record may be added below.
                        LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForWrite) as LayerTable;
                        if (lt == null)
                        {
                            return;
                        }
                        if (!lt.Has(name))
                        {
                            LayerTableRecord ltRecord = new LayerTableRecord();
                            ltRecord.Name = name;
                            lt.Add(ltRecord);
                            tr.AddNewlyCreatedDBObject(ltRecord, true);
                        }
                    }
                    finally
                    {
                        tr.Commit();
                    }
                }
            }
        }

        internal static List<string> GetActiveDocumentLayers()
        {
            // The list starts with the "*Current*" pseudo entry, followed by the name of each
            // layer record in table order. If the table cannot be read, only the pseudo entry is
            // returned.
            Database db = Application.DocumentManager.MdiActiveDocument.Database;
            List<string> resList = new List<string>();
            resList.Add("*Current*");
            using (OpenCloseTransaction tr = new OpenCloseTransaction())
            {
                try
                {
                    LayerTable lt = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                    if (lt == null)
                    {
                        return resList;
                    }
                    foreach (ObjectId id in lt)
                    {
                        LayerTableRecord ltrec = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                        if (ltrec != null)
                        {
                            resList.Add(ltrec.Name);
                        }
                    }
                }
                finally
                {
                    tr.Commit();
                }
            }
            return resList;
        }

        public Color Color
        {
            get { return BaseEntity.Color; }
            set { BaseEntity.Color = value; }
        }

        protected void OnProperty()
        {
            // Without the m_bLoading check, loading would recurse, because LoadXProp sets
            // properties whose accessors come back here.
            if (!m_bLoaded && !m_bLoading)
            {
                m_bLoading = true;
                try
                {
                    LoadXProp();
                    m_bLoaded = true;
                }
                finally
                {
                    m_bLoading = false;
                }
            }
        }

        public bool IsLoading { get { return m_bLoading; } }

        internal bool SetToDefaultContext
        {
            get
            {
                return m_bSetToDefaultContext;
            }
        }

        /// <summary>
        /// The base check always passes; SetToDefault calls it but ignores the result.
        /// </summary>
        public virtual bool Validate()
        {
            return true;
        }

        // SetToDefault не вызывает OnProperty, иначе будет вызван LoadXProp

        public void SetToDefault()
        {
            // Write access is required because the linetype and the property values are set
            // directly on the entity.
            if (!BaseEntity.IsWriteEnabled)
            {
                throw new AcadException(ErrorStatus.AccessDenied);
            }
            m_bSetToDefaultContext = true;
            // The result of InitDefaultStyle is not checked, so an EmptyStyle is kept as is.
            InitDefaultStyle();
            BaseEntity.Linetype = SymbolUtilityServices.LinetypeContinuousName;
            Validate();
            // Синхронизация каждого свойства с XDataVariable

            Type t = this.GetType();
            PropertyInfo[] props = t.GetProperties(BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var prop in props.OrderBy(prop => prop.Name))     // Порядок важен

            {
                object[] attrs = prop.GetCustomAttributes(typeof(XPropertyAttribute), true);
                if (attrs.Length == 1)     // Атрибут определен только у XDataVariable

                {
                    XPropertyAttribute vari = (XPropertyAttribute)attrs[0];
                    // Properties without a default value keep their current value. The setter is
                    // fetched with nonPublic true, so private setters are used as well.
                    if (vari.HasDefValue)
                    {
                        prop.GetSetMethod(true).Invoke(this, new object[] {vari.DefaultValue});
                    }
                }
            }
            m_bSetToDefaultContext = false;
        }

        /// <summary>
        /// Reads and checks the fixed XData header: application name, class name, version (1071)
        /// and style id (1000). It leaves the enumerator on the style id entry, so LoadXProp can go
        /// on with the property values.
        /// </summary>
        protected ResultBufferEnumerator LoadXPropBase(ResultBuffer rb)
        {
            // Get name and check validity

            ResultBufferEnumerator i = rb.GetEnumerator();
            // The first MoveNext lands on the application name entry and the second on the class
            // name; a buffer with fewer than two entries counts as a missing field.
            if (!i.MoveNext() || !i.MoveNext())
            {
                throw new AcadException(ErrorStatus.MissingDxfField);
            }
            string className = i.Current.Value as string;
            // Data written for a different wrapper class, compared by its short type name, is
            // rejected. LoadXProp then falls back to defaults.
            if (className != this.GetType().Name)
            {
                throw new AcadException(ErrorStatus.MissingDxfField);
            }

            // Get version and check validity

            if (!i.MoveNext() || i.Current.TypeCode != 1071)
            {
                throw new AcadException(ErrorStatus.MissingDxfField);
            }
            int version = (int) i.Current.Value;
            // The major part is version >> 8. For example, stored data 0x0203 loads under a
            // current version of 0x0205 (2 against 2), while 0x0301 is rejected because 3 > 2.
            if ((version >> 8) > (this.CurrentVersion >> 8))
            {
                throw new AcadException(ErrorStatus.OtherVersionData);
            }

            // Get style id

            if (!i.MoveNext() || i.Current.TypeCode != 1000)
            {
                throw new AcadException(ErrorStatus.MissingDxfField);
            }
            string idString = (string) i.Current.Value;

            // An empty string and the all-zero GUID both mean no style. A malformed string makes
            // the Guid constructor throw, which LoadXProp answers with defaults.
            Guid styleId = String.IsNullOrEmpty(idString) ? Guid.Empty : new Guid(idString);
            if (styleId == Guid.Empty)
            {            // пусто - тип утверждения не создал свой стиль
                _style = null;
            }
            else
            {
                // Lookup order: the type's predefined style, the drawing's style store, then
                // StyleManager.Default, and last the predefined style again as a traced
                // substitute. _style stays null only if every step fails.
                if (styleId == StyleManager.GetPredefinedStyleId(this.GetType()))
                {
                    _style = StyleManager.GetPredefinedStyle(this.GetType());
                }
                else if (_acadEnt.Database != null)
                {
                    _style = StyleDBManager.Instance.GetStyle(_acadEnt.Database, styleId);
                    if (_style == null)
                    {
                        Trace.WriteLine("Missing DB style: " + styleId);
                    }
                }
                if (_style == null)
                {
                    _style = StyleManager.Default[styleId];
                }
                if (_style == null)
                {
                    _style = StyleManager.GetPredefinedStyle(this.GetType());
                    if (_style != null)
                    {
                        Trace.WriteLine("!!! Using " + _style.GetType().Name + " instead of " + styleId);
                    }
                }
            }

            return i;
        }

        public virtual void LoadXProp()
        {
            // Получить XDataExt

            ResultBuffer rb = _acadEnt.GetXDataForApplication(TelrarexApp.AppName);
            // With no XData for this application, defaults are applied instead.
            if (rb == null)
            {
                SetToDefault();
                return;
            }

            try
            {
                // Версия описания

                ResultBufferEnumerator i = LoadXPropBase(rb);

                // Установить соответствующие типам свойства атрибуты

                Type t = this.GetType();
                PropertyInfo[] props = t.GetProperties(BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.Instance);

                // Each XProperty takes the next consecutive entry after the header, so its
                // position depends on the name ordering shared with SaveXProp. Adding or renaming
                // such a property shifts the positions of the properties that follow it.
                foreach (var prop in props.OrderBy(prop => prop.Name))     // Порядок важен

                {
                    object[] attrs = prop.GetCustomAttributes(typeof(XPropertyAttribute), true);
                    if (attrs.Length == 1)     // Атрибут определен только у XDataVariable

                    {
                        // Running out of entries or finding a type code that differs from the
                        // attribute's aborts the load; the catch below then calls SetToDefault.
                        if (!i.MoveNext())
                        {
                            throw new System.Exception();
                        }
                        TypedValue val = i.Current;
                        XPropertyAttribute vari = (XPropertyAttribute)attrs[0];
                        if (val.TypeCode != vari.TypeCode)
                        {
                            throw new System.Exception();
                        }
                        object val1 = val.Value;
                        // Boolean properties are read back from an integer entry, and any nonzero
                        // value gives true.
                        if (prop.PropertyType == typeof(bool))
                        {
                            val1 = 0 != (int)val.Value;
                        }
                        prop.GetSetMethod(true).Invoke(this, new object[] { val1 });
                    }
                }
            }
            catch
            {
                // Any failure here leads to defaults, whether it comes from the header checks, a
                // Guid parse or a setter exception.
                SetToDefault();
            }
        }

        /// <summary>
        /// Replaces this entity's whole XData with the header, the style id and then each XProperty
        /// value under its attribute's type code, in the name order LoadXProp expects.
        /// </summary>
        public virtual void SaveXProp()
        {
            if (!BaseEntity.IsWriteEnabled)
            {
                throw new AcadException(ErrorStatus.NotOpenForWrite);
            }
            // Подготовить список параметров в определенном порядке

            // Подготовить имя класса и версию описания

            ResultBuffer rb = new ResultBuffer();
            // The first entry is the application name returned by RegAppName for the entity's
            // database.
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TelrarexApp.RegAppName(BaseEntity.Database)));

            rb.Add(new TypedValue(1000, this.GetType().Name));
            rb.Add(new TypedValue(1071, this.CurrentVersion));

            // Подготовить id стиля

            Style style = Style;
            // Reading Style goes through OnProperty, so any existing XData is loaded before it is
            // overwritten. A non-null style is also registered with the drawing through UseStyle.
            if (style != null)
            {
                rb.Add(new TypedValue(1000, style.Id.ToString()));
                StyleDBManager.Instance.UseStyle(_acadEnt.Database, style);
            }
            else
            {
                // No style is stored as the all-zero GUID, which LoadXPropBase reads back as null.
                rb.Add(new TypedValue(1000, Guid.Empty.ToString()));
            }

            // Выбрать свойства в упорядоченнос списке

            Type t = this.GetType();
            PropertyInfo[] props = t.GetProperties(BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (var prop in props.OrderBy(prop => prop.Name))     // Порядок важен

            {
                object[] attrs = prop.GetCustomAttributes(typeof(XPropertyAttribute), true);
                if (attrs.Length == 1)     // Атрибут определен только у XDataVariable

                {
                    XPropertyAttribute vari = (XPropertyAttribute)attrs[0];

                    // The value from the getter, which may be non-public, is stored unconverted
                    // under the attribute's type code.
                    TypedValue val = new TypedValue((int)vari.TypeCode,
                        prop.GetGetMethod(true).Invoke(this, null));

                    rb.Add(val);

                }
            }
            // Приcоединить к примитиву

            _acadEnt.XData = rb;

            // The style selector is refreshed after every save.
            StyleSelector.UpdateSelectionSet();
        }

        public string StyleName
        {
            // Reads the name of the loaded style, so it relies on Style not being null.
            get { return Style.Name; }
            set
            {
                // The name is looked up first in the type's global style group and then in the
                // group of the entity's drawing. The id found is resolved through
                // StyleManager.Default and passed to the Style setter, which rejects null.
                Guid id = StyleManager.Default.GetStyleGroup(GetType()).GetStyleIdByName(value);
                if (id == Guid.Empty)
                {
                    id = StyleManager.Default.GetStyleGroup(_acadEnt.Database, GetType()).GetStyleIdByName(value);
                }
                Style = StyleManager.Default[id];
            }
        }

        // Для необходимости переопределяется потомком

        public virtual Style Style
        {
            get
            {
                OnProperty();
                return _style;
            }
            set
            {
                OnProperty();
                // Only a style whose EntityType is exactly this wrapper's runtime type is
                // accepted.
                if (value == null || value.EntityType != this.GetType())
                {
                    throw new AcadException(ErrorStatus.InvalidInput);
                }
                // Without a database the style is kept as given. Otherwise UseStyle must return
                // the drawing's copy, which becomes _style, and a null result is reported as
                // StandardStyle.
                if (_acadEnt.Database == null)
                {
                    _style = value;
                }
                else
                {
                    Style currStyle = StyleDBManager.Instance.UseStyle(_acadEnt.Database, value.Id);
                    if (currStyle == null)
                    {
                        throw new AcadException(ErrorStatus.StandardStyle);
                    }
                    _style = currStyle;
                }
            }
        }

        // Загрузка стилевых подразумеваемых значений из локального стиля

        public virtual void LoadDefaultsFromStyle()
        {
            // Loads first, then copies each public property of the current Style onto the
            // wrapper's public property of the same name. Properties with no match or no setter
            // are skipped. Values pass through unchanged, so properties with matching names need
            // compatible types.
            OnProperty();
            // Установить подразумеваемые значения

            foreach (PropertyInfo prop in Style.GetType().GetProperties())
            {
                PropertyInfo tProp = GetType().GetProperty(prop.Name);
                if (tProp == null)
                {
                    continue;
                }
                MethodInfo setter = tProp.GetSetMethod(true);
                if (setter == null)
                {
                    continue;
                }
                object val = prop.GetGetMethod(true).Invoke(Style, new object[0]);
                setter.Invoke(this, new object[] { val });
            }
        }

        /// <summary>
        /// Replaces _style with the type's default style. It returns false when that style is
        /// StyleManager.EmptyStyle, or when the lookup throws, in which case _style keeps its
        /// previous value.
        /// </summary>
        internal bool InitDefaultStyle()
        {
            try
            {
                Type t = GetType();
                _style = StyleManager.GetDefaultStyle(t);

                return _style != StyleManager.EmptyStyle;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        // Коэффициент увеличения размера объекта

        [XProperty(1040, 1.0)]
        public virtual double OverallScale
        {
            get
            {
                OnProperty();
                return _overallScale;
            }
            set
            {
                OnProperty();
                // Values at or below Double.Epsilon are rejected with BadInput, including zero and
                // negatives.
                if (value <= Double.Epsilon)
                {
                    throw new AcadException(ErrorStatus.BadInput);
                }
                // SubOverallScaleChanged receives the old and new values, for example 1.5 and 3.0
                // after a twofold transform.
                double dOldScale = _overallScale;
                _overallScale = value;
                SubOverallScaleChanged(dOldScale, _overallScale);
            }
        }

        /// <summary>
        /// Holds -1 until loading or SetToDefault sets it; it is stored under XData code 1040, and
        /// the attribute gives it a default of 1.0.
        /// </summary>
        protected internal double _overallScale = -1;

        // Can be overridden

        protected internal virtual void SubOverallScaleChanged(double dOld, double dNew)
        {
        }

        // Некоторые методы, возможно, придется переопределить, вызывая базовый код

        #region Drawable overrules extension

        public virtual int SetAttributes(DrawableTraits traits)
        {
            // Each method in these regions casts _overrule to its region's overrule class and
            // calls the matching base method with the wrapped entity, which gives the entity's
            // standard behaviour. Overrides can add to that behaviour by calling the base member.
            return ((DrawableOverruleEx)_overrule).baseSetAttributes(_acadEnt, traits);
        }

        public virtual void ViewportDraw(ViewportDraw vd)
        {
            ((DrawableOverruleEx)_overrule).baseViewportDraw(_acadEnt, vd);
        }

        public virtual int ViewportDrawLogicalFlags(ViewportDraw vd)
        {
            return ((DrawableOverruleEx)_overrule).baseViewportDrawLogicalFlags(_acadEnt, vd);
        }

        public virtual bool WorldDraw(WorldDraw wd)
        {
            return ((DrawableOverruleEx)_overrule).baseWorldDraw(_acadEnt, wd);
        }

        #endregion

        #region Grip overrules extension

        public virtual void GetGripPoints(Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
        {
            ((GripOverruleEx)_overrule).baseGetGripPoints(_acadEnt, gripPoints, snapModes, geometryIds);
        }

        public virtual void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            ((GripOverruleEx)_overrule).baseGetGripPoints(_acadEnt, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }

        public virtual void GetStretchPoints(Point3dCollection stretchPoints)
        {
            ((GripOverruleEx)_overrule).baseGetStretchPoints(_acadEnt, stretchPoints);
        }

        public virtual void MoveGripPointsAt(IntegerCollection indices, Vector3d offset)
        {
            ((GripOverruleEx)_overrule).baseMoveGripPointsAt(_acadEnt, indices, offset);
        }

        public virtual void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            ((GripOverruleEx)_overrule).baseMoveGripPointsAt(_acadEnt, grips, offset, bitFlags);
        }

        public virtual void MoveStretchPointsAt(IntegerCollection indices, Vector3d offset)
        {
            ((GripOverruleEx)_overrule).baseMoveStretchPointsAt(_acadEnt, indices, offset);
        }

        public virtual void OnGripStatusChanged(GripStatus status)
        {
            ((GripOverruleEx)_overrule).baseOnGripStatusChanged(_acadEnt, status);
        }

        #endregion

        #region Object overrules extension

        public virtual void Cancel()
        {
            ((ObjectOverruleEx)_overrule).baseCancel(_acadEnt);
        }

        public virtual void Close()
        {
            ((ObjectOverruleEx)_overrule).baseClose(_acadEnt);
        }

        public virtual DBObject DeepClone(DBObject ownerObject, IdMapping idMap, bool isPrimary)
        {
            DBObject res= ((ObjectOverruleEx)_overrule).baseDeepClone(_acadEnt, ownerObject, idMap, isPrimary);
            return res;
        }

        public virtual void Erase(bool erasing)
        {
            ((ObjectOverruleEx)_overrule).baseErase(_acadEnt, erasing);
        }

        public virtual void Open(OpenMode mode)
        {
            ((ObjectOverruleEx)_overrule).baseOpen(_acadEnt, mode);
        }

        public virtual DBObject WblockClone(RXObject ownerObject, IdMapping idMap, bool isPrimary)
        {
            return ((ObjectOverruleEx)_overrule).baseWblockClone(_acadEnt, ownerObject, idMap, isPrimary);
        }

        #endregion

        #region Transform overrules extension

        public virtual bool CloneMeForDragging()
        {
            return ((TransformOverruleEx)_overrule).baseCloneMeForDragging(_acadEnt);
        }

        public virtual void Explode(DBObjectCollection entitySet)
        {
            ((TransformOverruleEx)_overrule).baseExplode(_acadEnt, entitySet);
        }

        public virtual Entity GetTransformedCopy(Matrix3d transform)
        {
            return ((TransformOverruleEx)_overrule).baseGetTransformedCopy(_acadEnt, transform);
        }

        public virtual bool HideMeForDragging()
        {
            return ((TransformOverruleEx)_overrule).baseHideMeForDragging(_acadEnt);
        }

        public virtual void TransformBy(Matrix3d transform)
        {
            ((TransformOverruleEx)_overrule).baseTransformBy(_acadEnt, transform);
            // After the base transform, the matrix's scale factor is folded into OverallScale. For
            // example, a scale of 2 on an entity with OverallScale 1.5 gives 3.0, and the XData is
            // then rewritten. Factors within double.Epsilon of 1, such as pure moves and
            // rotations, leave the XData untouched.
            double scale = transform.GetScale();
            if (Math.Abs(scale - 1) > double.Epsilon)
            {
                OverallScale *= scale;
                // Для сохранения увеличения на размер штампа после копирования и т.п.
                SaveXProp();
            }
        }

        #endregion

        #region Properties overrules extension

        public virtual Guid GetClassID()
        {
            return ((PropertiesOverruleEx)_overrule).baseGetClassID(_acadEnt);
        }

        public virtual void List()
        {
            ((PropertiesOverruleEx)_overrule).baseList(_acadEnt);
        }

        #endregion

        #region Osnap overrules extension

        public virtual bool IsContentSnappable()
        {
            return ((OsnapOverruleEx)_overrule).baseIsContentSnappable(_acadEnt);
        }

        public virtual void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
        {
            ((OsnapOverruleEx)_overrule).baseGetObjectSnapPoints(_acadEnt, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
        }

        #endregion

        /// <summary>
        /// Extents are the union of the extents of the exploded pieces, not those of the entity
        /// itself, and each piece is disposed after use.
        /// </summary>
        public virtual Extents3d GetGeomExtents()
        {
            DBObjectCollection collection = new DBObjectCollection();
            BaseEntity.Explode(collection);

            // The accumulators start at the infinities so that the first piece sets the bounds. If
            // Explode yields no entities, the result is built from these infinite values
            // unchanged.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            double maxZ = double.NegativeInfinity;

            foreach (DBObject obj in collection)
            {
                if (obj is Entity)
                {
                    Extents3d ext = (obj as Entity).GeometricExtents;
                    Point3d minPt = ext.MinPoint;
                    Point3d maxPt = ext.MaxPoint;

                    if (minPt.X < minX) minX = minPt.X;
                    if (minPt.Y < minY) minY = minPt.Y;
                    if (minPt.Z < minZ) minZ = minPt.Z;
                    if (maxPt.X > maxX) maxX = maxPt.X;
                    if (maxPt.Y > maxY) maxY = maxPt.Y;
                    if (maxPt.Z > maxZ) maxZ = maxPt.Z;
                }
                obj.Dispose();
            }
            Point3d min = new Point3d(minX, minY, minZ);
            Point3d max = new Point3d(maxX, maxY, maxZ);

            Extents3d result = new
            Extents3d(min, max);
            return result;
        }

        /// <summary>
        /// Empty in this class; subclasses may override it.
        /// </summary>
        public virtual string EntityName
        {
            get { return string.Empty; }
        }

        public virtual string ReferenceToGOST
        {
            get { return string.Empty; }
        }
    }
}
