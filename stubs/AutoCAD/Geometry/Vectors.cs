// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), written from the Telrarex plug-in's calls.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        /// <summary>
        /// The constructor is private here, so callers can only use Global. In AutoCAD the
        /// Tolerance constructor is public, so code can build tolerances of its own.
        /// </summary>
        Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; } = new Tolerance(1e-12, 1e-10);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle { get { double a = Math.Atan2(Y, X); return a < 0 ? a + 2 * Math.PI : a; } }

        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(X / l, Y / l); }
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public Vector2d RotateBy(double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Vector2d(X * c - Y * s, X * s + Y * c);
        }
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v) => Math.Atan2(Math.Abs(X * v.Y - Y * v.X), DotProduct(v));
        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsCodirectionalTo(Vector2d v)
        {
            double l = Length * v.Length;
            return l > 0 && Math.Abs(X * v.Y - Y * v.X) / l <= Tolerance.Global.EqualVector && DotProduct(v) > 0;
        }
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator *(double s, Vector2d a) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public override bool Equals(object o) => o is Vector2d v && (this - v).Length <= Tolerance.Global.EqualVector;
        public override int GetHashCode() => 0; // Equals is tolerant: all in one bucket
        public override string ToString() => Fmt.Of(X, Y);
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }

        public static Point2d Origin => new Point2d(0, 0);

        public Vector2d GetVectorTo(Point2d p) => p - this;
        public double GetDistanceTo(Point2d p) => (p - this).Length;
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public override bool Equals(object o) => o is Point2d p && GetDistanceTo(p) <= Tolerance.Global.EqualPoint;
        public override int GetHashCode() => 0; // Equals is tolerant: all in one bucket
        public override string ToString() => Fmt.Of(X, Y);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(PlanarEntity plane, Vector2d v) { this = plane.U * v.X + plane.V * v.Y; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : this / l; }
        public Vector3d Negate() => -this;
        public Vector3d GetPerpendicularVector() => new Plane(Point3d.Origin, this).U; // arbitrary axis algorithm
        public Vector3d MultiplyBy(double s) => this * s;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) => Math.Atan2(CrossProduct(v).Length, DotProduct(v));
        // 0..2π, counter-clockwise seen from the reference vector
        public double GetAngleTo(Vector3d v, Vector3d reference) { double a = GetAngleTo(v); return reference.DotProduct(CrossProduct(v)) < 0 ? 2 * Math.PI - a : a; }
        public double AngleOnPlane(PlanarEntity plane) => Convert2d(plane).Angle;
        public Vector2d Convert2d(PlanarEntity plane) { plane.Solve(this, out double a, out double b); return new Vector2d(a, b); }

        // right-hand rule about the axis
        public Vector3d RotateBy(double angle, Vector3d axis)
        {
            Vector3d k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return this * c + k.CrossProduct(this) * s + k * (k.DotProduct(this) * (1 - c));
        }
        public Vector3d TransformBy(Matrix3d m) => m * this;

        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        public bool IsZeroLength(Tolerance tol) => Length <= tol.EqualVector;
        public bool IsParallelTo(Vector3d v)
        {
            double l = Length * v.Length;
            return l > 0 && CrossProduct(v).Length / l <= Tolerance.Global.EqualVector;
        }
        public bool IsCodirectionalTo(Vector3d v) => IsParallelTo(v) && DotProduct(v) > 0;
        public bool IsPerpendicularTo(Vector3d v)
        {
            double l = Length * v.Length;
            return l > 0 && Math.Abs(DotProduct(v)) / l <= Tolerance.Global.EqualVector;
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public override bool Equals(object o) => o is Vector3d v && (this - v).Length <= Tolerance.Global.EqualVector;
        public override int GetHashCode() => 0; // Equals is tolerant: all in one bucket
        public override string ToString() => Fmt.Of(X, Y, Z);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(PlanarEntity plane, Point2d p) { this = plane.PointOnPlane + new Vector3d(plane, new Vector2d(p.X, p.Y)); }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point2d Convert2d(PlanarEntity plane) { plane.Solve(this - plane.PointOnPlane, out double a, out double b); return new Point2d(a, b); }
        public Point3d TransformBy(Matrix3d m) => m * this;
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => center + (this - center).RotateBy(angle, axis);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.IsEqualTo(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.IsEqualTo(b);
        public override bool Equals(object o) => o is Point3d p && IsEqualTo(p);
        public override int GetHashCode() => 0; // Equals is tolerant: all in one bucket
        public override string ToString() => Fmt.Of(X, Y, Z);
    }

    public struct Scale3d
    {
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Scale3d operator *(Scale3d s, double f) => new Scale3d(s.X * f, s.Y * f, s.Z * f);
    }

    static class Fmt
    {
        public static string Of(params double[] v)
        {
            var parts = new string[v.Length];
            for (int i = 0; i < v.Length; i++) parts[i] = v[i].ToString(CultureInfo.InvariantCulture);
            return "(" + string.Join(",", parts) + ")";
        }
    }
}
