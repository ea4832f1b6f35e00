/*
 * Builds callbacks that render an Entity through whichever AutoCAD draw context is passed,
 * optionally disposing it afterwards, and builds a Solid from three or four points.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Helpers {
  class DrawHelper {
    public static Action<Entity> DrawAction(CommonDraw cd) {
      // Only WorldDraw and ViewportDraw are handled; any other context gets a callback that draws
      // nothing.
      if(cd is WorldDraw) {
        var wd = (WorldDraw)cd;
        return (E) => E.WorldDraw(wd);
      } else if(cd is ViewportDraw) {
        var vd = (ViewportDraw)cd;
        return (E) => E.ViewportDraw(vd);
      } else
        return (E) => { };
    }

    public static Action<Entity> DrawDisposeAction(CommonDraw cd) {
      if(cd is WorldDraw) {
        var wd = (WorldDraw)cd;
        return (E) => { E.WorldDraw(wd); E.Dispose(); };
      } else if(cd is ViewportDraw) {
        var vd = (ViewportDraw)cd;
        return (E) => { E.ViewportDraw(vd); E.Dispose(); };
      } else
        return (E) => {
          E.Dispose();
        };
    }

    public static Solid CreateSolid(params Point3d[] Points) {
      if(Points.Length < 3 || Points.Length > 4)
        throw new Autodesk.AutoCAD.Runtime.Exception(
                    Autodesk.AutoCAD.Runtime.ErrorStatus.InvalidInput);

      // The normal comes from the cross product of the first two edges, so the first three points
      // set the plane.
      Vector3d V = (Points[1] - Points[0]).CrossProduct(
                    Points[2] - Points[1]).GetNormal();

      Solid S = new Solid();
      S.Normal = V;
      S.SetPointAt(0, Points[0]);
      S.SetPointAt(1, Points[1]);
      // A Solid fills its corners in the order 0, 1, 3, 2, so the fourth point goes in slot 2.
      // Perimeter A, B, C, D becomes A, B, D, C. With three points, slots 2 and 3 both hold the
      // third point, giving a triangle.
      S.SetPointAt(2, Points[(Points.Length > 3) ? 3 : 2]);
      S.SetPointAt(3, Points[2]);

      return S;
    }
  }
}
