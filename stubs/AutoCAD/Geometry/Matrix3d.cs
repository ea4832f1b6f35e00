// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), written from the Telrarex plug-in's calls.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    // 4x4, row-major, acting on column vectors: p' = M * p
    public struct Matrix3d
    {
        readonly double[] m;

        public Matrix3d(double[] data) { m = (double[])data.Clone(); }

        double[] A => m ?? IdentityData();
        static double[] IdentityData() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public double this[int row, int column] => A[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(IdentityData());

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double s, Point3d center) =>
            new Matrix3d(new double[] { s, 0, 0, (1 - s) * center.X, 0, s, 0, (1 - s) * center.Y, 0, 0, s, (1 - s) * center.Z, 0, 0, 0, 1 });

        // right-hand rule about the axis through center
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d x = Vector3d.XAxis.RotateBy(angle, axis), y = Vector3d.YAxis.RotateBy(angle, axis), z = Vector3d.ZAxis.RotateBy(angle, axis);
            Vector3d t = center.GetAsVector() - (x * center.X + y * center.Y + z * center.Z);
            return FromColumns(x, y, z, t);
        }

        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));

        public static Matrix3d PlaneToWorld(Plane plane)
        {
            CoordinateSystem3d cs = plane.GetCoordinateSystem();
            return FromColumns(cs.Xaxis, cs.Yaxis, cs.Zaxis, cs.Origin.GetAsVector());
        }

        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            Matrix3d from = FromColumns(fromXAxis, fromYAxis, fromZAxis, fromOrigin.GetAsVector());
            Matrix3d to = FromColumns(toXAxis, toYAxis, toZAxis, toOrigin.GetAsVector());
            return to * from.Inverse();
        }

        static Matrix3d FromColumns(Vector3d x, Vector3d y, Vector3d z, Vector3d t) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, t.X, x.Y, y.Y, z.Y, t.Y, x.Z, y.Z, z.Z, t.Z, 0, 0, 0, 1 });

        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(new Point3d(this[0, 3], this[1, 3], this[2, 3]),
            new Vector3d(this[0, 0], this[1, 0], this[2, 0]), new Vector3d(this[0, 1], this[1, 1], this[2, 1]), new Vector3d(this[0, 2], this[1, 2], this[2, 2]));

        public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;
        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

        public double GetDeterminant()
        {
            double[] a = (double[])A.Clone();
            double det = 1;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (a[p * 4 + c] == 0) return 0;
                if (p != c) { Swap(a, p, c); det = -det; }
                det *= a[c * 4 + c];
                for (int r = c + 1; r < 4; r++)
                {
                    double f = a[r * 4 + c] / a[c * 4 + c];
                    for (int k = c; k < 4; k++) a[r * 4 + k] -= f * a[c * 4 + k];
                }
            }
            return det;
        }

        public Matrix3d Inverse()
        {
            double[] a = (double[])A.Clone();
            double[] b = IdentityData();
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (a[p * 4 + c] == 0) throw new InvalidOperationException("Matrix3d is singular.");
                Swap(a, p, c); Swap(b, p, c);
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; b[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[r * 4 + c];
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; b[r * 4 + k] -= f * b[c * 4 + k]; }
                }
            }
            return new Matrix3d(b);
        }

        static void Swap(double[] a, int r1, int r2)
        {
            if (r1 == r2) return;
            for (int k = 0; k < 4; k++) { double t = a[r1 * 4 + k]; a[r1 * 4 + k] = a[r2 * 4 + k]; a[r2 * 4 + k] = t; }
        }

        // the largest scale factor along the three axes
        public double GetScale()
        {
            double s = 0;
            for (int c = 0; c < 3; c++) s = Math.Max(s, new Vector3d(this[0, c], this[1, c], this[2, c]).Length);
            return s;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) r[i * 4 + j] += a[i, k] * b[k, j];
            return new Matrix3d(r);
        }

        public static Point3d operator *(Matrix3d m, Point3d p) => new Point3d(
            m[0, 0] * p.X + m[0, 1] * p.Y + m[0, 2] * p.Z + m[0, 3],
            m[1, 0] * p.X + m[1, 1] * p.Y + m[1, 2] * p.Z + m[1, 3],
            m[2, 0] * p.X + m[2, 1] * p.Y + m[2, 2] * p.Z + m[2, 3]);

        public static Vector3d operator *(Matrix3d m, Vector3d v) => new Vector3d(
            m[0, 0] * v.X + m[0, 1] * v.Y + m[0, 2] * v.Z,
            m[1, 0] * v.X + m[1, 1] * v.Y + m[1, 2] * v.Z,
            m[2, 0] * v.X + m[2, 1] * v.Y + m[2, 2] * v.Z);
    }

    // 3x3, row-major
    public struct Matrix2d
    {
        readonly double[] m;
        public Matrix2d(double[] data) { m = (double[])data.Clone(); }

        public double GetDeterminant() =>
            m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
    }

    public struct CoordinateSystem3d
    {
        internal CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin; Xaxis = xAxis; Yaxis = yAxis; Zaxis = zAxis;
        }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }

    public abstract class PlanarEntity
    {
        internal Point3d O;
        internal Vector3d U, V, N;

        public Vector3d Normal => N;
        public Point3d PointOnPlane => O;
        public CoordinateSystem3d GetCoordinateSystem() => new CoordinateSystem3d(O, U, V, N);

        public bool IsOn(Point3d p) => Math.Abs((p - O).DotProduct(N)) <= Tolerance.Global.EqualPoint;
        public bool IsCoplanarTo(PlanarEntity other) =>
            N.IsParallelTo(other.N) && Math.Abs((other.O - O).DotProduct(N)) <= Tolerance.Global.EqualPoint;

        // w = a*U + b*V (+ the part along N)
        internal void Solve(Vector3d w, out double a, out double b)
        {
            double uu = U.DotProduct(U), uv = U.DotProduct(V), vv = V.DotProduct(V);
            double wu = w.DotProduct(U), wv = w.DotProduct(V), d = uu * vv - uv * uv;
            a = (wu * vv - wv * uv) / d;
            b = (wv * uu - wu * uv) / d;
        }
    }

    public class Plane : PlanarEntity
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }

        // axes from AutoCAD's arbitrary axis algorithm, as for an entity's OCS
        public Plane(Point3d origin, Vector3d normal)
        {
            N = normal.GetNormal();
            U = (Math.Abs(N.X) < 1.0 / 64 && Math.Abs(N.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(N).GetNormal();
            V = N.CrossProduct(U);
            O = origin;
        }

        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis)
        {
            O = origin; U = uAxis; V = vAxis; N = uAxis.CrossProduct(vAxis).GetNormal();
        }
    }
}
