using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;

namespace Telrarex.GripPoints
{
    /// <summary>
    /// A grip that has an outward pointing arrow.
    /// </summary>
    internal class TelrarexDirectedGripData : TelrarexGripData
    {
        /// <summary>
        /// Direction in world coordinates.
        /// </summary>
        public Vector3d Direction
        {
            get;
            set;
        }

        /// <summary>
        /// Draws a triangle pointing outward along the direction.
        /// </summary>
        /// <param name="worldDraw">used to render the grip</param>
        /// <param name="entityId">ObjectId of the entity that the grip data is attached to</param>
        /// <param name="type">GripFunction drawtype</param>
        /// <param name="imageGripPoint">location where the grip image should be drawn</param>
        /// <param name="gripSizeInPixels">size of the grip point in pixels</param>
        /// <returns>true always.</returns>
        public override bool ViewportDraw(ViewportDraw worldDraw,
            ObjectId entityId,
            GripData.DrawType type,
            Point3d?imageGripPoint,
            int gripSizeInPixels)
        {
            CoordinateSystem3d ecs = GetECS(entityId);

            // Calculate the grip size in drawing units.
            Point2d pixelsPerUnit = worldDraw.Viewport.GetNumPixelsInUnitSquare(GripPoint);
            // Converts the pixel size into drawing units: 10 pixels at 5 pixels per unit gives a
            // grip size of 2.
            double dGripSize = gripSizeInPixels/pixelsPerUnit.X;

            // Normal of the entity's plane, so the triangle lies in that plane.
            Vector3d zAxis = ecs.Xaxis.CrossProduct(ecs.Yaxis);
            // Direction is not normalized here, so it must be a unit vector or the triangle scales
            // with its length.
            Vector3d perp = Direction.CrossProduct(zAxis);
            var triangle = new Point3dCollection();
            // Tip sits two grip sizes out along Direction; the base corners sit one grip size to
            // each side along perp. With size 2 the tip is 4 units out and the base is 4 units
            // wide.
            triangle.Add(GripPoint + 2.0*dGripSize*Direction);
            triangle.Add(GripPoint + dGripSize*perp);
            triangle.Add(GripPoint - dGripSize*perp);
            // Draw the grip
            // First: filled polygon
            worldDraw.SubEntityTraits.FillType = FillType.FillAlways;
            // Filled first, then outlined below, so the black edge is drawn over the fill.
            worldDraw.Geometry.Polygon(triangle); 

            // Second: black outline
            worldDraw.SubEntityTraits.FillType = FillType.FillNever;
            worldDraw.SubEntityTraits.TrueColor =
               new EntityColor((Byte)0, (Byte)0, (Byte)0);
            worldDraw.Geometry.Polygon(triangle);
            
            // Always return true. Don't call the base implementation.
            return true;
        }

        /// <summary>
        /// Requests new grip points when any context flag is set; otherwise defers to the base implementation.
        /// </summary>
        /// <param name="entityId"></param>
        /// <param name="contextFlags"></param>
        /// <returns></returns>
        public override GripData.ReturnValue OnHotGrip(ObjectId entityId, GripData.Context contextFlags)
        {
            // Any nonzero context flag asks for the grips to be rebuilt, not just a specific flag.
            if (contextFlags != 0)
            {
                return GripData.ReturnValue.GetNewGripPoints;
            }
            return base.OnHotGrip(entityId, contextFlags);
        }
    }
}
