/*
 * Small geometry helpers: matrices that place a local frame, given by an origin and axes, into
 * world coordinates, and a generic swap of two variables.
 */
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;

namespace Telrarex.Helpers
{
    class Geo
    {
        /// <summary>
        /// Maps world-aligned coordinates into the frame at ptO with axes vX and vY. Z is taken as
        /// vX × vY, so the frame is right-handed. For example, local point (1,0,0) lands at ptO +
        /// vX, and vX = X with vY = Y at the origin gives the identity.
        /// </summary>
        internal static Matrix3d CSToWorld(Point3d ptO, Vector3d vX, Vector3d vY)
        {
            return Matrix3d.AlignCoordinateSystem(
                                         Point3d.Origin,
                                         Vector3d.XAxis,
                                         Vector3d.YAxis,
                                         Vector3d.ZAxis,
                                         ptO,
                                         vX,
                                         vY,
                                         vX.CrossProduct(vY));
        }
        /// <summary>
        /// Same mapping, but with an explicit Z axis instead of the cross product.
        /// </summary>
        internal static Matrix3d CSToWorld(Point3d ptO, Vector3d vX, Vector3d vY,Vector3d vZ)
        {
            return Matrix3d.AlignCoordinateSystem(
                                         Point3d.Origin,
                                         Vector3d.XAxis,
                                         Vector3d.YAxis,
                                         Vector3d.ZAxis,
                                         ptO,
                                         vX,
                                         vY,
                                         vZ);
        }
        
        /// <summary>
        /// Exchanges the two referenced variables through a temporary.
        /// </summary>
        internal static void Swap<T>( ref T A, ref T B)
        {
            T C = A;
            A = B;
            B = C;
        }
    }
}
