/*
 * Routes AutoCAD overrule callbacks for objects that carry this application's extended data to
 * wrapper objects, one per entity type. Each overrule subclass limits itself to such objects
 * through IsApplicable. On every callback it asks GetWrapper to read a type name from the xdata,
 * find the class of that name in Telrarex.Entities by reflection, and construct it around the
 * entity and the calling overrule. When no wrapper can be built, the callback falls back to the
 * default AutoCAD behavior; otherwise the wrapper's method of the same name handles it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Reflection;
using Telrarex.Entities;
using Telrarex.Reactors;
using System.Runtime.InteropServices;

namespace Telrarex.Overrules
{
    /// <summary>
    /// The methods here share one xdata layout: first the registered application name, then the
    /// entity type name, then an Int32 version, then a string holding a style GUID, which only
    /// GetEntityHeader reads.
    /// </summary>
    static class OverrulesHelper
    {    
        /// <summary>
        /// Chooses the flag from the overrule kind, false for grip overrules and true for all
        /// others, then delegates to the three-argument overload.
        /// </summary>
        public static EntityWrapper GetWrapper(Object obj, Overrule ovr)
        {
            bool bCheckID;
            if(ovr is GripOverrule)
                bCheckID = false;
            else
                bCheckID = true;

            return GetWrapper(obj, ovr, bCheckID);
        }

        /// <summary>
        /// Constructs a new wrapper instance on every call. Returns null when the object has no
        /// xdata for the application, the xdata has fewer than three items, the third item is not a
        /// 32-bit integer, no class of that name is found, or the class has no (Entity, Overrule)
        /// constructor. Any exception, including one from a null or non-DBObject argument, is
        /// swallowed and also yields null.
        /// </summary>
        public static EntityWrapper GetWrapper(Object obj, Overrule ovr, bool bCheckID)
        {
            EntityWrapper svObj = null;
            try
            {
                DBObject dbo = obj as DBObject;
                ResultBuffer rb = dbo.GetXDataForApplication(TelrarexApp.AppName);
                if (rb == null)
                    return null;

                ResultBufferEnumerator enXD = rb.GetEnumerator();
                // The first MoveNext lands on the registered application name and the second on
                // the type name, so both must succeed before the name can be read.
                if (enXD.MoveNext() && enXD.MoveNext())
                {
                    string tname = enXD.Current.Value as string;
                    // Without a version item typed as a 32-bit integer the object gets no wrapper,
                    // even if the type name is valid.
                    if (enXD.MoveNext() == false || enXD.Current.TypeCode != (short)DxfCode.ExtendedDataInteger32)
                        return null;

                    int ver= (int)enXD.Current.Value;
                    // The stored name is a bare class name inside Telrarex.Entities; with no
                    // assembly qualifier, Type.GetType searches only the calling assembly and
                    // mscorlib.
                    Type t = Type.GetType("Telrarex.Entities."+tname);
                    if (t == null)
                        return svObj;
                    // Public and non-public instance constructors are both accepted, as long as
                    // they take an Entity followed by an Overrule.
                    ConstructorInfo ctor = t.GetConstructor(
                            BindingFlags.Instance |
                            BindingFlags.NonPublic |
                            BindingFlags.Public, null,
                            new Type[] { typeof(Entity), typeof(Overrule) },
                            null);
                    if (ctor == null)
                        return svObj;
                    // The object is passed as the Entity argument, so a DBObject that is not an
                    // Entity makes Invoke throw. A constructed object that is not an EntityWrapper
                    // fails the cast. Both cases end in the catch with a null result.
                    svObj = (EntityWrapper)ctor.Invoke(new object[] {obj, ovr});
                }
            }
            catch
            {
            }            
            return svObj;
        }

        /// <summary>
        /// Decoded copy of the four leading xdata items; StyleId stays Guid.Empty when the style
        /// item is an empty string.
        /// </summary>
        public class EntityHeader
        {                        
            public string TypeName {get; set;}
            public int Version {get; set;}
            public System.Guid StyleId { get; set; }
        }

        /// <summary>
        /// Unlike GetWrapper, this requires all four items, the fourth being an ASCII string, and
        /// returns null if any is missing or has the wrong type. A non-empty fourth item must parse
        /// as a GUID; a malformed one throws inside the try and also gives null.
        /// </summary>
        public static EntityHeader GetEntityHeader(DBObject dbO)
        {
            if (dbO == null)
                return null;

            try
            {
                ResultBuffer rb = dbO.GetXDataForApplication(TelrarexApp.AppName);
                if (rb == null)
                    return null;

                ResultBufferEnumerator iter = rb.GetEnumerator();

                //point to Telrarex Token
                //Note: The first item in xdata are registeredApp - Telrarex
                if (iter.MoveNext() == false || iter.MoveNext() == false)
                    return null;

                // The type name is read with ToString without checking its type code, so any kind
                // of second item is accepted.
                string s1 = iter.Current.Value.ToString();                
                if (iter.MoveNext() == false || iter.Current.TypeCode != (short)DxfCode.ExtendedDataInteger32)
                    return null;

                int v = (int)iter.Current.Value;
                if (iter.MoveNext() == false || iter.Current.TypeCode != (short)DxfCode.ExtendedDataAsciiString)
                    return null;

                string s3 = iter.Current.Value.ToString();
                // An empty style string leaves the identifier as Guid.Empty instead of failing the
                // parse.
                System.Guid style = System.Guid.Empty;
                if (string.IsNullOrEmpty(s3) == false)
                    style = new System.Guid(s3);

                return new EntityHeader {
                    TypeName = s1,
                    Version = v,
                    StyleId = style
                };
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Only the presence of the application's xdata is checked, not its layout. An object with
        /// malformed xdata still passes, and each override then falls back to the default behavior
        /// once GetWrapper returns null.
        /// </summary>
        public static bool IsApplicable(RXObject overruledSubject)
        {
            DBObject dbo = overruledSubject as DBObject;
            if (dbo == null)
                return false;
            ResultBuffer rb = dbo.GetXDataForApplication(TelrarexApp.AppName);
            return (rb != null);            
        }
    }

    /// <summary>
    /// Redirects drag cloning, drag hiding, explode, transformed copies and in-place transforms to
    /// the wrapper.
    /// </summary>
    class TransformOverruleEx : TransformOverrule
    {
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return OverrulesHelper.IsApplicable(overruledSubject);
        }

        /// <summary>
        /// Exposes the inherited default as a public method, since base members can only be called
        /// from inside the subclass; each base-prefixed method in these classes does the same for
        /// its counterpart.
        /// </summary>
        public bool baseCloneMeForDragging(Entity entity)
        {
            return base.CloneMeForDragging(entity);
        }

        public override bool CloneMeForDragging(Entity entity)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
                return base.CloneMeForDragging(entity);

            // The wrapper alone decides whether a drag clone is used; the default is not
            // consulted.
            return p.CloneMeForDragging();
        }

        public void baseExplode(Entity entity, DBObjectCollection entitySet)
        {
            base.Explode(entity, entitySet);
        }

        public override void Explode(Entity entity, DBObjectCollection entitySet)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.Explode(entity, entitySet);
                return;
            }
            try
            {
                // The wrapper explodes into a temporary collection, which DBManager records
                // against the wrapper before the pieces are handed to AutoCAD.
                using (DBObjectCollection objCollection = new DBObjectCollection())
                {
                    p.Explode(objCollection);
                    DBManager.Instance.AddExplodedEnts(p, objCollection);
                    foreach (DBObject dbObj in objCollection)
                    {
                        // Ownership of each native object moves to entitySet. The temporary
                        // managed object's finalizer is suppressed so it will not release the
                        // native object, and a fresh managed object is created over the same
                        // pointer with autoDelete false.
                        IntPtr p1 = dbObj.UnmanagedObject;
                        GC.SuppressFinalize(dbObj);
                        entitySet.Add(RXObject.Create(p1, false) as DBObject);
                    }
                }
            }
            catch (System.Exception e)
            {
                // The exception is only traced: entitySet keeps whatever pieces were added before
                // it, and AutoCAD sees no error.
                System.Diagnostics.Trace.WriteLine("Exception in Explode: " + e.ToString());
            }
        }

        public Entity baseGetTransformedCopy(Entity entity, Matrix3d transform)
        {
            return base.GetTransformedCopy(entity, transform);
        }

        public override Entity GetTransformedCopy(Entity entity, Matrix3d transform)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
                return base.GetTransformedCopy(entity, transform);

            // The wrapper supplies the whole copy; the default copy is not made.
            return p.GetTransformedCopy(transform);
        }

        public bool baseHideMeForDragging(Entity entity)
        {
            return base.HideMeForDragging(entity);
        }

        public override bool HideMeForDragging(Entity entity)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
                return base.HideMeForDragging(entity);

            return p.HideMeForDragging();
        }

        public void baseTransformBy(Entity entity, Matrix3d transform)
        {
            base.TransformBy(entity, transform);
        }

        public override void TransformBy(Entity entity, Matrix3d transform)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.TransformBy(entity, transform);
                return;
            }
            try
            {
                p.TransformBy(transform);
            }
            catch (System.Exception e)
            {
                // Failures are traced and swallowed, so the transform command receives no error.
                System.Diagnostics.Trace.WriteLine("Exception in TransformBy: "+e.ToString());
            }
        }
    }

    /// <summary>
    /// Redirects grip and stretch point queries and edits to the wrapper. Only the
    /// GripDataCollection forms of GetGripPoints and MoveGripPointsAt catch exceptions; the other
    /// overrides let them propagate to AutoCAD.
    /// </summary>
    class GripOverruleEx : GripOverrule
    {
        public override bool IsApplicable(RXObject overruledSubject)
        {            
            return OverrulesHelper.IsApplicable(overruledSubject);
        }
        
        public void baseGetGripPoints(Entity entity, Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
        {
            base.GetGripPoints(entity, gripPoints, snapModes, geometryIds);
        }

        public override void GetGripPoints(Entity entity, Point3dCollection gripPoints, IntegerCollection snapModes, IntegerCollection geometryIds)
        {
            // Because this is a GripOverrule, the two-argument GetWrapper passes false as the
            // flag.
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.GetGripPoints(entity, gripPoints, snapModes, geometryIds);
                return;
            }
            // The wrapper fills the three collections itself, so the default grip points are not
            // added unless the wrapper asks for them.
            p.GetGripPoints(gripPoints, snapModes, geometryIds);
        }

        public void baseGetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }

        public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
                return;
            }
            try
            {
                p.GetGripPoints(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Exception in GetGripPoints: " + e.ToString());
            }
        }

        public void baseGetStretchPoints(Entity entity, Point3dCollection stretchPoints)
        {
            base.GetStretchPoints(entity, stretchPoints);
        }

        public override void GetStretchPoints(Entity entity, Point3dCollection stretchPoints)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.GetStretchPoints(entity, stretchPoints);
                return;
            }
            p.GetStretchPoints(stretchPoints);
        }

        public void baseMoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
        {
            base.MoveGripPointsAt(entity, indices, offset);
        }

        public override void MoveGripPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.MoveGripPointsAt(entity, indices, offset);
                return;
            }
            // Indices refer to positions in the list the wrapper produced in GetGripPoints.
            p.MoveGripPointsAt(indices, offset);
        }

        public void baseMoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            base.MoveGripPointsAt(entity, grips, offset, bitFlags);
        }

        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.MoveGripPointsAt(entity, grips, offset, bitFlags);
                return;
            }
            try
            {
                p.MoveGripPointsAt(grips, offset, bitFlags);
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Exception in MoveGripPointsAt: " + e.ToString());
            }
        }

        public void baseMoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
        {
            base.MoveStretchPointsAt(entity, indices, offset);
        }

        public override void MoveStretchPointsAt(Entity entity, IntegerCollection indices, Vector3d offset)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.MoveStretchPointsAt(entity, indices, offset);
                return;
            }
            // Indices refer to positions in the list the wrapper produced in GetStretchPoints.
            p.MoveStretchPointsAt(indices, offset);
        }

        public void baseOnGripStatusChanged(Entity entity, GripStatus status)
        {
            base.OnGripStatusChanged(entity, status);
        }

        public override void OnGripStatusChanged(Entity entity, GripStatus status)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.OnGripStatusChanged(entity, status);
                return;
            }
            // Status changes go only to the wrapper; the default handler is not called for wrapped
            // entities.
            p.OnGripStatusChanged(status);
        }
    }

    /// <summary>
    /// Redirects Close, DeepClone and WblockClone. Cancel, Erase and Open are not overridden, so
    /// AutoCAD runs its default behavior for them and only their base forms are exposed here.
    /// </summary>
    class ObjectOverruleEx : ObjectOverrule
    {
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return OverrulesHelper.IsApplicable(overruledSubject);
        }

        public void baseCancel(DBObject dbObject)
        {
            base.Cancel(dbObject);
        }

        public void baseClose(DBObject dbObject)
        {
            base.Close(dbObject);
        }

        public override void Close(DBObject dbObject)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(dbObject, this);
            if (p == null)
            {
                base.Close(dbObject);
                return;
            }
            p.Close();
        }

        public DBObject baseDeepClone(DBObject dbObject, DBObject ownerObject, IdMapping idMap, bool isPrimary)
        {
            return base.DeepClone(dbObject, ownerObject, idMap, isPrimary);
        }

        public override DBObject DeepClone(DBObject dbObject, DBObject ownerObject, IdMapping idMap, bool isPrimary)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(dbObject, this);
            if (p == null)
                return base.DeepClone(dbObject, ownerObject, idMap, isPrimary);

            // The wrapper produces the clone and handles the id mapping for both primary and
            // secondary clones.
            return p.DeepClone(ownerObject, idMap, isPrimary);
        }

        public void baseErase(DBObject dbObject, bool erasing)
        {
            base.Erase(dbObject, erasing);
        }

        public void baseOpen(DBObject dbObject, OpenMode mode)
        {
            base.Open(dbObject, mode);
        }

        public DBObject baseWblockClone(DBObject dbObject, RXObject ownerObject, IdMapping idMap, bool isPrimary)
        {
            return base.WblockClone(dbObject, ownerObject, idMap, isPrimary);
        }

        public override DBObject WblockClone(DBObject dbObject, RXObject ownerObject, IdMapping idMap, bool isPrimary)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(dbObject, this);
            if (p == null) 
                return base.WblockClone(dbObject, ownerObject, idMap, isPrimary);

            // Here the owner is an RXObject, not a DBObject as in DeepClone; it is handed to the
            // wrapper unchanged.
            return p.WblockClone(ownerObject, idMap, isPrimary);
        }
    }

    /// <summary>
    /// Redirects attribute, world and viewport drawing. The draw methods pass the negated dragging
    /// state as GetWrapper's flag, so during a drag it is false, as it is for grip overrules, and
    /// true otherwise.
    /// </summary>
    class DrawableOverruleEx : DrawableOverrule
    {
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return OverrulesHelper.IsApplicable(overruledSubject);
        }

        public int baseSetAttributes(Drawable drawable, DrawableTraits traits)
        {
            return base.SetAttributes(drawable, traits);
        }

        public override int SetAttributes(Drawable drawable, DrawableTraits traits)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(drawable, this);
            if (p == null)
                return base.SetAttributes(drawable, traits);

            // The returned flags come entirely from the wrapper.
            return p.SetAttributes(traits);
        }

        public void baseViewportDraw(Drawable drawable, ViewportDraw vd)
        {
            base.ViewportDraw(drawable, vd);
        }

        public override void ViewportDraw(Drawable drawable, ViewportDraw vd)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(drawable, this, !vd.IsDragging);
            if (p == null)
            {
                base.ViewportDraw(drawable, vd);
                return;
            }
            try
            {
                p.ViewportDraw(vd);
            }
            catch (System.Exception e)
            {
                // A failed viewport draw is traced, and the entity may show incomplete graphics
                // for that viewport.
                System.Diagnostics.Trace.WriteLine("Exception in ViewportDraw: " + e.ToString());
            }
        }

        public int baseViewportDrawLogicalFlags(Drawable drawable, ViewportDraw vd)
        {
            return base.ViewportDrawLogicalFlags(drawable, vd);
        }

        public override int ViewportDrawLogicalFlags(Drawable drawable, ViewportDraw vd)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(drawable, this, !vd.IsDragging);
            if (p == null)            
                return base.ViewportDrawLogicalFlags(drawable, vd);
            
            return p.ViewportDrawLogicalFlags(vd);
        }

        public bool baseWorldDraw(Drawable drawable, WorldDraw wd)
        {
            return base.WorldDraw(drawable, wd);
        }

        public override bool WorldDraw(Drawable drawable, WorldDraw wd)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(drawable, this, !wd.IsDragging);
            if (p == null)
                return base.WorldDraw(drawable, wd);

            try
            {
                return p.WorldDraw(wd);
            }
            catch (System.Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Exception in WorldDraw: " + e.ToString());
            }
            // Reached only after an exception. Returning true tells AutoCAD the world drawing is
            // complete, so ViewportDraw is not requested.
            return true;
        }
    }

    /// <summary>
    /// Redirects the class identifier that PropertiesOverrule reports and the output of the LIST
    /// command to the wrapper.
    /// </summary>
    class PropertiesOverruleEx : PropertiesOverrule
    {
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return OverrulesHelper.IsApplicable(overruledSubject);
        }

        public Guid baseGetClassID(DBObject entity)
        {
            return base.GetClassID(entity);
        }

        public override Guid GetClassID(DBObject entity)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
                return base.GetClassID(entity);
            return p.GetClassID();
        }

        public void baseList(Entity entity)
        {
            base.List(entity);
        }

        public override void List(Entity entity)
        {
            EntityWrapper p = OverrulesHelper.GetWrapper(entity, this);
            if (p == null)
            {
                base.List(entity);
                return;
            }
            p.List();
        }
    }
}
