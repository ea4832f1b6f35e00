// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), written from the Telrarex plug-in's calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// Growable point, vector, integer and double lists on Collection&lt;T&gt;, optionally seeded
    /// from arrays.
    /// </summary>
    public class Point3dCollection : Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(new List<Point3d>(points)) { }
    }

    public class Point2dCollection : Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(int capacity) : base(new List<Point2d>(capacity)) { }
        public Point2dCollection(Point2d[] points) : base(new List<Point2d>(points)) { }
    }

    public class Vector3dCollection : Collection<Vector3d>
    {
    }

    public class IntegerCollection : Collection<int>
    {
    }

    public class DoubleCollection : Collection<double>
    {
    }
}
