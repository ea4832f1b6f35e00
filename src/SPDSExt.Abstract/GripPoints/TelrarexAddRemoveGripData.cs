using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;

namespace Telrarex.GripPoints
{
    /// <summary>
    /// A grip that adds a leader line: it is drawn as a plus sign.
    /// </summary>
    internal class TelrarexAddRemoveGripData : TelrarexGripData
    {
        /// <summary>
        /// Draws a plus sign in the plane of the entity.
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
            Point2d ptGripSquareSize = worldDraw.Viewport.GetNumPixelsInUnitSquare(GripPoint);
            double dGripSize = gripSizeInPixels/ptGripSquareSize.X;

            // Half length and half width of the arms of the plus.
            Vector3d x = dGripSize*ecs.Xaxis.GetNormal();
            Vector3d y = dGripSize*ecs.Yaxis.GetNormal();
            Vector3d xw = x/3.0;
            Vector3d yw = y/3.0;

            var horizontal = new Point3dCollection();
            horizontal.Add(GripPoint - x - yw);
            horizontal.Add(GripPoint + x - yw);
            horizontal.Add(GripPoint + x + yw);
            horizontal.Add(GripPoint - x + yw);

            var vertical = new Point3dCollection();
            vertical.Add(GripPoint - xw - y);
            vertical.Add(GripPoint + xw - y);
            vertical.Add(GripPoint + xw + y);
            vertical.Add(GripPoint - xw + y);

            var outline = new Point3dCollection();
            outline.Add(GripPoint + xw + yw);
            outline.Add(GripPoint + xw + y);
            outline.Add(GripPoint - xw + y);
            outline.Add(GripPoint - xw + yw);
            outline.Add(GripPoint - x + yw);
            outline.Add(GripPoint - x - yw);
            outline.Add(GripPoint - xw - yw);
            outline.Add(GripPoint - xw - y);
            outline.Add(GripPoint + xw - y);
            outline.Add(GripPoint + xw - yw);
            outline.Add(GripPoint + x - yw);
            outline.Add(GripPoint + x + yw);

            // Draw the grip
            // First: filled arms
            worldDraw.SubEntityTraits.FillType = FillType.FillAlways;
            worldDraw.Geometry.Polygon(horizontal);
            worldDraw.Geometry.Polygon(vertical);

            // Second: black outline
            worldDraw.SubEntityTraits.FillType = FillType.FillNever;
            worldDraw.SubEntityTraits.TrueColor =
               new EntityColor((Byte)0, (Byte)0, (Byte)0);
            worldDraw.Geometry.Polygon(outline);

            // Always return true. Don't call the base implementation.
            return true;
        }
    }
}
