// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry), written from the Telrarex plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    // A curve is At(t) for t in [Lo, Hi]. Linear entities: t is the distance from their first point along
    // the unit Direction. Arcs: t is the angle from the reference vector Ref about the normal N (counter-clockwise seen from N).
    public abstract class Curve3d
    {
        /// <summary>
        /// Lines, rays, segments and circular arcs are evaluated through one parameter form, and
        /// their closest points, lengths and pairwise intersections are solved in closed form
        /// against the global tolerance; the 2d classes wrap such a curve and convert points on the
        /// way in and out.
        /// </summary>
        internal double Lo, Hi;
        internal abstract Point3d At(double t);
        internal abstract Vector3d TangentAt(double t);
        internal abstract double Project(Point3d p);   // parameter of the nearest point of the unbounded carrier
        internal abstract bool InRange(double t);
        internal abstract double LengthPerParam { get; }

        public Point3d StartPoint => At(Lo);
        public Point3d EndPoint => At(Hi);

        public PointOnCurve3d GetClosestPointTo(Point3d p)
        {
            double t = Project(p);
            if (!InRange(t)) t = At(Lo).DistanceTo(p) <= At(Hi).DistanceTo(p) ? Lo : Hi;
            else t = Math.Min(Math.Max(t, Lo), Hi);
            return new PointOnCurve3d(At(t), t);
        }
        public double GetParameterOf(Point3d p) => Project(p);
        public double GetDistanceTo(Point3d p) => GetClosestPointTo(p).Point.DistanceTo(p);
        public bool IsOn(Point3d p) => GetDistanceTo(p) <= Tolerance.Global.EqualPoint;
        internal double Length(double fromParameter, double toParameter) => Math.Abs(toParameter - fromParameter) * LengthPerParam;
        public double GetLength(double fromParameter, double toParameter, double tolerance) => Length(fromParameter, toParameter);
        public Line3d GetTangent(Point3d p) { double t = Project(p); return new Line3d(At(t), TangentAt(t)); }

        // for the stand-in's own entities (Entity.IntersectWith)
        internal Point3d[] IntersectWith(Curve3d other)
        {
            if (this is CircularArc3d a) return other is CircularArc3d b ? a.IntersectWith(b) : a.IntersectWith((LinearEntity3d)other);
            return other is CircularArc3d c ? c.IntersectWith((LinearEntity3d)this) : ((LinearEntity3d)this).IntersectWith((LinearEntity3d)other);
        }
    }

    public sealed class PointOnCurve3d
    {
        internal PointOnCurve3d(Point3d point, double parameter) { Point = point; Parameter = parameter; }
        public Point3d Point { get; }
        public double Parameter { get; }
    }

    public abstract class LinearEntity3d : Curve3d
    {
        internal Point3d P0;
        internal Vector3d D;

        /// <summary>
        /// Because D is normalized, a parameter here is a distance from P0; in AutoCAD the
        /// parameter scales with the unnormalized direction, so a LineSegment3d runs from 0 at its
        /// start to 1 at its end, and Line3d(p1, p2) reaches p2 at 1, whereas here a segment of
        /// length 5 ends at 5.
        /// </summary>
        internal LinearEntity3d(Point3d p, Vector3d v, double lo, double hi) { P0 = p; D = v.GetNormal(); Lo = lo; Hi = hi; }

        public Vector3d Direction => D;

        internal override Point3d At(double t) => P0 + D * t;
        internal override Vector3d TangentAt(double t) => D;
        internal override double Project(Point3d p) => (p - P0).DotProduct(D);
        internal override bool InRange(double t) => t >= Lo - Tolerance.Global.EqualPoint && t <= Hi + Tolerance.Global.EqualPoint;
        internal override double LengthPerParam => 1;

        public Point3d[] IntersectWith(LinearEntity3d other)
        {
            Vector3d w = P0 - other.P0;
            double b = D.DotProduct(other.D), den = 1 - b * b;
            if (D.IsZeroLength() || other.D.IsZeroLength() || D.IsParallelTo(other.D)) return new Point3d[0];
            double d = D.DotProduct(w), e = other.D.DotProduct(w);
            double t = (b * e - d) / den, s = (e - b * d) / den;
            Point3d p = At(t);
            if (p.DistanceTo(other.At(s)) > Tolerance.Global.EqualPoint || !InRange(t) || !other.InRange(s)) return new Point3d[0];
            return new[] { p };
        }

        public Point3d[] IntersectWith(PlanarEntity plane)
        {
            double den = D.DotProduct(plane.Normal);
            if (Math.Abs(den) <= Tolerance.Global.EqualVector) return new Point3d[0];
            double t = (plane.PointOnPlane - P0).DotProduct(plane.Normal) / den;
            return InRange(t) ? new[] { At(t) } : new Point3d[0];
        }
    }

    public class Line3d : LinearEntity3d
    {
        public Line3d(Point3d point1, Point3d point2) : base(point1, point2 - point1, double.NegativeInfinity, double.PositiveInfinity) { }
        public Line3d(Point3d point, Vector3d vector) : base(point, vector, double.NegativeInfinity, double.PositiveInfinity) { }
    }

    public class Ray3d : LinearEntity3d
    {
        public Ray3d(Point3d origin, Point3d through) : base(origin, through - origin, 0, double.PositiveInfinity) { }
    }

    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d(Point3d start, Point3d end) : base(start, end - start, 0, start.DistanceTo(end)) { }
        public LineSegment3d(Point3d start, Vector3d vector) : base(start, vector, 0, vector.Length) { }

        public double Length => Hi;
        public Point3d MidPoint => At(Hi / 2);
    }

    public class CircularArc3d : Curve3d
    {
        internal Point3d C;
        internal Vector3d N, Ref;
        internal double R;

        public CircularArc3d(Point3d center, Vector3d normal, double radius)
        {
            C = center; N = normal.GetNormal(); R = radius;
            Ref = new Plane(center, normal).GetCoordinateSystem().Xaxis;
            Lo = 0; Hi = 2 * Math.PI;
        }

        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
        {
            C = center; N = normal.GetNormal(); R = radius;
            Ref = (referenceVector - N * referenceVector.DotProduct(N)).GetNormal();
            Lo = startAngle; Hi = endAngle;
        }

        // through three points, from the first to the third
        public CircularArc3d(Point3d startPoint, Point3d pointOnArc, Point3d endPoint)
        {
            Vector3d u = pointOnArc - startPoint, v = endPoint - startPoint, w = u.CrossProduct(v);
            C = startPoint + (v.CrossProduct(w) * u.DotProduct(u) + w.CrossProduct(u) * v.DotProduct(v)) / (2 * w.DotProduct(w));
            N = w.GetNormal(); R = C.DistanceTo(startPoint);
            Ref = (startPoint - C).GetNormal();
            Lo = 0; Hi = Project(endPoint);
        }

        public Point3d Center => C;
        public double Radius => R;
        public double StartAngle => Lo;
        public double EndAngle => Hi;

        Vector3d Perp => N.CrossProduct(Ref);
        internal override Point3d At(double t) => C + (Ref * Math.Cos(t) + Perp * Math.Sin(t)) * R;
        internal override Vector3d TangentAt(double t) => Perp * Math.Cos(t) - Ref * Math.Sin(t);
        internal override double LengthPerParam => R;
        internal override double Project(Point3d p)
        {
            Vector3d w = p - C;
            double a = Math.Atan2(w.DotProduct(Perp), w.DotProduct(Ref));
            while (a < Lo) a += 2 * Math.PI;
            while (a >= Lo + 2 * Math.PI) a -= 2 * Math.PI;
            return a > Hi && a - 2 * Math.PI >= Lo - AngleTol ? a - 2 * Math.PI : a;
        }
        double AngleTol => R > 0 ? Tolerance.Global.EqualPoint / R : 0;
        internal override bool InRange(double t) => t >= Lo - AngleTol && t <= Hi + AngleTol;

        Point3d[] Keep(IEnumerable<Point3d> pts, Curve3d other) =>
            pts.Where(p => InRange(Project(p)) && other.InRange(other.Project(p))).ToArray();

        public Point3d[] IntersectWith(LinearEntity3d line)
        {
            double tol = Tolerance.Global.EqualPoint;
            var pts = new List<Point3d>();
            double den = line.D.DotProduct(N);
            if (Math.Abs(den) > Tolerance.Global.EqualVector)
            {
                Point3d p = line.At((C - line.P0).DotProduct(N) / den);
                if (Math.Abs(p.DistanceTo(C) - R) <= tol) pts.Add(p);
            }
            else if (Math.Abs((line.P0 - C).DotProduct(N)) <= tol)
            {
                Point3d foot = line.At(line.Project(C));
                double h = foot.DistanceTo(C);
                if (Math.Abs(h - R) <= tol) pts.Add(foot);
                else if (h < R)
                {
                    double dt = Math.Sqrt(R * R - h * h);
                    pts.Add(foot - line.D * dt);
                    pts.Add(foot + line.D * dt);
                }
            }
            return Keep(pts, line);
        }

        // coplanar arcs only
        public Point3d[] IntersectWith(CircularArc3d arc)
        {
            double tol = Tolerance.Global.EqualPoint;
            var pts = new List<Point3d>();
            Vector3d cc = arc.C - C;
            double d = cc.Length;
            if (!N.IsParallelTo(arc.N) || Math.Abs(cc.DotProduct(N)) > tol || d <= tol) return new Point3d[0];
            if (d > R + arc.R + tol || d < Math.Abs(R - arc.R) - tol) return new Point3d[0];
            Vector3d e = cc / d;
            double a = (R * R - arc.R * arc.R + d * d) / (2 * d);
            Point3d foot = C + e * a;
            if (Math.Abs(d - (R + arc.R)) <= tol || Math.Abs(d - Math.Abs(R - arc.R)) <= tol) pts.Add(foot);
            else
            {
                double h = Math.Sqrt(Math.Max(0, R * R - a * a));
                Vector3d side = N.CrossProduct(e);
                pts.Add(foot + side * h);
                pts.Add(foot - side * h);
            }
            return Keep(pts, arc);
        }
    }

    // 2d curves are 3d curves in the XY plane; a clockwise arc turns about -Z.
    public abstract class Curve2d
    {
        internal Curve3d G;
        internal static Point3d P3(Point2d p) => new Point3d(p.X, p.Y, 0);
        internal static Vector3d V3(Vector2d v) => new Vector3d(v.X, v.Y, 0);
        internal static Point2d P2(Point3d p) => new Point2d(p.X, p.Y);
        internal static Vector2d V2(Vector3d v) => new Vector2d(v.X, v.Y);
        internal static Point2d[] P2(Point3d[] pts) => pts.Select(P2).ToArray();

        public Point2d StartPoint => P2(G.StartPoint);
        public Point2d EndPoint => P2(G.EndPoint);

        /// <summary>
        /// The result carries only the point; AutoCAD's PointOnCurve2d also gives the parameter
        /// there.
        /// </summary>
        public PointOnCurve2d GetClosestPointTo(Point2d p) => new PointOnCurve2d(P2(G.GetClosestPointTo(P3(p)).Point));
        public double GetParameterOf(Point2d p) => G.GetParameterOf(P3(p));
        public double GetLength(double fromParameter, double toParameter) => G.Length(fromParameter, toParameter);
        /// <summary>
        /// Only the lower bound is filled in; AutoCAD's Interval also has an upper bound, length
        /// and boundedness members.
        /// </summary>
        public Interval GetInterval() => new Interval(G.Lo);
    }

    public sealed class Interval
    {
        internal Interval(double lowerBound) { LowerBound = lowerBound; }
        public double LowerBound { get; }
    }

    public sealed class PointOnCurve2d
    {
        internal PointOnCurve2d(Point2d point) { Point = point; }
        public Point2d Point { get; }
    }

    public abstract class LinearEntity2d : Curve2d
    {
        internal LinearEntity3d L => (LinearEntity3d)G;
        public Vector2d Direction => V2(L.Direction);
        public Point2d[] IntersectWith(LinearEntity2d other) => P2(L.IntersectWith(other.L));
    }

    public class Line2d : LinearEntity2d
    {
        public Line2d() : this(Point2d.Origin, Vector2d.XAxis) { }
        public Line2d(Point2d point1, Point2d point2) { G = new Line3d(P3(point1), P3(point2)); }
        public Line2d(Point2d point, Vector2d vector) { G = new Line3d(P3(point), V3(vector)); }
    }

    public class Ray2d : LinearEntity2d
    {
        public Ray2d(Point2d origin, Vector2d vector) { G = new Ray3d(P3(origin), P3(origin) + V3(vector)); }
    }

    public class LineSegment2d : LinearEntity2d
    {
        public LineSegment2d(Point2d start, Point2d end) { G = new LineSegment3d(P3(start), P3(end)); }
        public double Length => ((LineSegment3d)G).Length;
    }

    public class CircularArc2d : Curve2d
    {
        CircularArc3d A => (CircularArc3d)G;

        public CircularArc2d(Point2d center, double radius) { G = new CircularArc3d(P3(center), Vector3d.ZAxis, radius); }

        public CircularArc2d(Point2d center, double radius, double startAngle, double endAngle, Vector2d referenceVector, bool isClockWise)
        {
            G = new CircularArc3d(P3(center), isClockWise ? -Vector3d.ZAxis : Vector3d.ZAxis, radius);
            A.Ref = V3(referenceVector).GetNormal();
            SetAngles(startAngle, endAngle);
        }

        // through three points, from the first to the third
        public CircularArc2d(Point2d startPoint, Point2d pointOnArc, Point2d endPoint)
        {
            G = new CircularArc3d(P3(startPoint), P3(pointOnArc), P3(endPoint));
        }

        public Point2d Center => P2(A.C);
        public double Radius => A.R;
        public double StartAngle => A.Lo;
        public double EndAngle => A.Hi;
        public Vector2d ReferenceVector => V2(A.Ref);
        public bool IsClockWise => A.N.Z < 0;

        public void SetAngles(double startAngle, double endAngle) { A.Lo = startAngle; A.Hi = endAngle; }

        public Point2d[] IntersectWith(LinearEntity2d line) => P2(A.IntersectWith(line.L));
        public Point2d[] IntersectWith(CircularArc2d arc) => P2(A.IntersectWith(arc.A));
    }
}
