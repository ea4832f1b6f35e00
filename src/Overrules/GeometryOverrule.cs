using System;
using System.Diagnostics;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

using Telrarex.Entities;
using Autodesk.AutoCAD.ApplicationServices;

namespace Telrarex.Overrules
{
    /// <summary>
    /// Sends object-snap queries for entities to a wrapper found through OverrulesHelper, and uses
    /// AutoCAD's default snapping when no wrapper is found.
    /// </summary>
    internal class OsnapOverruleEx : OsnapOverrule
    {
        /// <summary>
        /// OverrulesHelper alone decides whether this overrule applies to a subject.
        /// </summary>
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return OverrulesHelper.IsApplicable(overruledSubject);
        }

        /// <summary>
        /// Public route to the default content-snap check, which the override below otherwise hides
        /// from outside callers.
        /// </summary>
        public bool baseIsContentSnappable(Entity entity)
        {
            return base.IsContentSnappable(entity);
        }

        public override bool IsContentSnappable(Entity entity)
        {

            // A null wrapper means the base answer is returned unchanged.
            var wrapper = OverrulesHelper.GetWrapper(entity, this);
            if (wrapper == null)
            {
                return base.IsContentSnappable(entity);
            }
            else
            {
                return wrapper.IsContentSnappable();
            }

        }

        /// <summary>
        /// Public access to default snap collection; AutoCAD runtime exceptions are caught here, so
        /// callers see no error and snapPoints keeps any points added before the throw.
        /// </summary>
        public void baseGetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
        {
            try
            {
                base.GetObjectSnapPoints(entity, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }

        /// <summary>
        /// Results are added in place to snapPoints and geometryIds; nothing is returned.
        /// </summary>
        public override void GetObjectSnapPoints(Entity entity, ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
        {
            var wrapper = OverrulesHelper.GetWrapper(entity, this);
            if (wrapper == null)
            {
                base.GetObjectSnapPoints(entity, snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
                return;
            }

            try
            {
                // Делегируем управление обертке для полной поддержки параметров
                wrapper.GetObjectSnapPoints(snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
            }
            catch (System.Exception ex)
            {
                // Wrapper exceptions go to trace output and stop here, leaving the collections as
                // the wrapper left them.
                System.Diagnostics.Trace.WriteLine($"Exception in GetObjectSnapPoints: {ex}");
            }
        }
    }

    /// <summary>
    /// Uses the same wrapper lookup and fallback as the snap overrule, here for geometric extents.
    /// </summary>
    internal class GeometryOverruleEx : GeometryOverrule
    {


        public override bool IsApplicable(RXObject overruledSubject)
        {
            return OverrulesHelper.IsApplicable(overruledSubject);
        }

        /// <summary>
        /// Exposes the default extents calculation alongside the override.
        /// </summary>
        public Extents3d baseGetGeomExtents(Entity entity)
        {
            return base.GetGeomExtents(entity);
        }

        public override Extents3d GetGeomExtents(Entity entity)
        {

            // Try to find wrapper
            var wrapper = OverrulesHelper.GetWrapper(entity, this);

            // With no wrapper, the base overrule supplies the extents.
            if (wrapper == null)
            {

                return base.GetGeomExtents(entity);

            }
            else
            {

                return wrapper.GetGeomExtents();

            }


        }
    }

}
