using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Telrarex.GripPoints
{
    /// <summary>
    /// Base of every Telrarex grip: a grip with an identifier.
    /// </summary>
    internal class TelrarexGripData : GripData
    {
        /// <summary>
        /// Identifier of the grip, set by the entity that creates it.
        /// </summary>
        public int Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the coordinate system of the entity's plane, used to orient the grip image.
        /// </summary>
        /// <param name="entityId">ObjectId of the entity that the grip data is attached to</param>
        /// <returns>the entity's plane coordinate system; WCS when there is no entity to read.</returns>
        protected CoordinateSystem3d GetECS(ObjectId entityId)
        {
            // Starts as WCS, so every early exit or failure returns WCS.
            CoordinateSystem3d ecs = new Plane(Point3d.Origin, Vector3d.ZAxis).GetCoordinateSystem();
            if (entityId.IsNull)
            {
                return ecs;
            }
            try
            {
                using (OpenCloseTransaction tr = new OpenCloseTransaction())
                {
                    // A non-entity object leaves the WCS default in place.
                    Entity ent = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                    if (ent != null)
                    {
                        ecs = ent.GetPlane().GetCoordinateSystem();
                    }
                    // Committed even though it only reads, so the transaction ends normally rather
                    // than aborting.
                    tr.Commit();
                }
            }
            catch (System.Exception)
            {
                // the entity can't be read now (e.g. it is open for write): keep WCS
            }
            return ecs;
        }
    }
}
