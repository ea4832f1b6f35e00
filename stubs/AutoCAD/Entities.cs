// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the entities the plug-in makes and reads,
// each keeping the state the code sets and drawing, transforming, exploding and gripping itself with real geometry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set { } }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set { } }
        public virtual double StartParam => 0;
        public virtual double EndParam => 1;
        public virtual bool Closed { get => false; set { } }
        public virtual Point3d GetPointAtParameter(double value) => Point3d.Origin;
        public virtual double GetParameterAtPoint(Point3d point) => 0;
        public virtual double GetDistanceAtParameter(double value) => 0;
        public virtual double GetParameterAtDistance(double dist) => 0;
        public double GetDistAtPoint(Point3d point) => GetDistanceAtParameter(GetParameterAtPoint(point));
        public Point3d GetPointAtDist(double value) => GetPointAtParameter(GetParameterAtDistance(value));
        public virtual Vector3d GetFirstDerivative(double value) => Vector3d.XAxis;
        public Vector3d GetFirstDerivative(Point3d point) => GetFirstDerivative(GetParameterAtPoint(point));
        public virtual Point3d GetClosestPointTo(Point3d givenPoint, bool extend) => givenPoint;
        /// <summary>
        /// The direction is ignored here, so this gives the same point as the two-argument
        /// overload. AutoCAD instead finds the closest point as seen along that direction.
        /// </summary>
        public Point3d GetClosestPointTo(Point3d givenPoint, Vector3d direction, bool extend) => GetClosestPointTo(givenPoint, extend);
        public virtual Curve3d GetGeCurve() => null;
        protected internal override IEnumerable<Curve3d> Outline() { var c = GetGeCurve(); return c == null ? Enumerable.Empty<Curve3d>() : new[] { c }; }
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { _s = start; _e = end; }
        Point3d _s, _e;
        public override Point3d StartPoint { get => _s; set => _s = value; }
        public override Point3d EndPoint { get => _e; set => _e = value; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Length => _s.DistanceTo(_e);
        public double Angle { get { var a = Math.Atan2(_e.Y - _s.Y, _e.X - _s.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public override double EndParam => Length;
        public override Point3d GetPointAtParameter(double v) => Length < 1e-12 ? _s : _s + (_e - _s).GetNormal() * v;
        public override double GetParameterAtPoint(Point3d p) => Length < 1e-12 ? 0 : (p - _s).DotProduct((_e - _s).GetNormal());
        public override double GetDistanceAtParameter(double v) => v;
        public override double GetParameterAtDistance(double d) => d;
        public override Vector3d GetFirstDerivative(double v) => _e - _s;
        public override Point3d GetClosestPointTo(Point3d p, bool extend)
        {
            double t = GetParameterAtPoint(p);
            if (!extend) t = Math.Max(0, Math.Min(Length, t));
            return GetPointAtParameter(t);
        }
        public override Curve3d GetGeCurve() => new LineSegment3d(_s, _e);
        /// <summary>A plane that holds the line: its normal is the part of Normal across the line (any perpendicular if none).</summary>
        public override Plane GetPlane()
        {
            var d = Length < 1e-12 ? Vector3d.XAxis : (_e - _s).GetNormal(); var n = Normal - d * Normal.DotProduct(d);
            return new Plane(_s, n.Length < 1e-9 ? d.GetPerpendicularVector() : n);
        }
        protected internal override bool SubWorldDraw(WorldDraw wd) { wd.Geometry.Polyline(new Point3dCollection(new[] { _s, _e }), Normal, IntPtr.Zero); return true; }
        protected internal override void SubTransformBy(Matrix3d m) { _s = _s.TransformBy(m); _e = _e.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
        protected internal override void SubExplode(DBObjectCollection set) => set.Add((Line)Clone());
        protected internal override Point3d[] GripPointsOf() => new[] { _s, _s + (_e - _s) / 2, _e };
        protected internal override void SubMoveGripPointsAt(IntegerCollection idx, Vector3d off)
        {
            foreach (int i in idx) { if (i == 0) _s += off; else if (i == 2) _e += off; else { _s += off; _e += off; } }
        }
        protected internal override IEnumerable<Point3d> ExtentPoints() => new[] { _s, _e };
        protected internal override void SubGetObjectSnapPoints(ObjectSnapModes m, Point3d pick, Point3d last, Point3dCollection pts)
        {
            if ((m & ObjectSnapModes.ModeEnd) != 0) { pts.Add(_s); pts.Add(_e); }
            if ((m & ObjectSnapModes.ModeMid) != 0) pts.Add(_s + (_e - _s) / 2);
        }
    }

    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal; Radius = radius; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double Diameter { get => 2 * Radius; set => Radius = value / 2; }
        public override bool Closed { get => true; set { } }
        public override double EndParam => 2 * Math.PI;
        Vector3d RefX => Normal.GetPerpendicularVector().GetNormal();
        public override Point3d GetPointAtParameter(double v) => Center + RefX.RotateBy(v, Normal) * Radius;
        public override double GetParameterAtPoint(Point3d p) => Angles.Between(RefX, p - Center, Normal);
        public override double GetDistanceAtParameter(double v) => v * Radius;
        public override double GetParameterAtDistance(double d) => d / Radius;
        public override Vector3d GetFirstDerivative(double v) => Normal.CrossProduct(RefX.RotateBy(v, Normal)) * Radius;
        public override Point3d GetClosestPointTo(Point3d p, bool extend) { var v = p - Center; v = v - Normal * v.DotProduct(Normal); return v.Length < 1e-12 ? GetPointAtParameter(0) : Center + v.GetNormal() * Radius; }
        public override Curve3d GetGeCurve() => new CircularArc3d(Center, Normal, Radius);
        public override Plane GetPlane() => new Plane(Center, Normal);
        protected internal override bool SubWorldDraw(WorldDraw wd) { wd.Geometry.Circle(Center, Radius, Normal); return true; }
        protected internal override void SubTransformBy(Matrix3d m) { var p = (Center + RefX * Radius).TransformBy(m); Center = Center.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); Radius = Center.DistanceTo(p); }
        protected internal override void SubExplode(DBObjectCollection set) => throw new Exception(ErrorStatus.NotApplicable);
        protected internal override Point3d[] GripPointsOf()
        {
            var x = RefX; var y = Normal.CrossProduct(x);
            return new[] { Center, Center + x * Radius, Center + y * Radius, Center - x * Radius, Center - y * Radius };
        }
        protected internal override void SubMoveGripPointsAt(IntegerCollection idx, Vector3d off)
        {
            foreach (int i in idx) { if (i == 0) Center += off; else Radius = Center.DistanceTo(GripPointsOf()[i] + off); }
        }
        protected internal override IEnumerable<Point3d> ExtentPoints() => GripPointsOf().Skip(1);
        protected internal override void SubGetObjectSnapPoints(ObjectSnapModes m, Point3d pick, Point3d last, Point3dCollection pts)
        {
            if ((m & ObjectSnapModes.ModeCenter) != 0) pts.Add(Center);
            if ((m & ObjectSnapModes.ModeQuad) != 0) foreach (var p in GripPointsOf().Skip(1)) pts.Add(p);
        }
    }

    public class Arc : Curve
    {
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) { Center = center; Radius = radius; StartAngle = startAngle; EndAngle = endAngle; }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle) : this(center, radius, startAngle, endAngle) { Normal = normal; }
        public Point3d Center { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle { get { var t = EndAngle - StartAngle; while (t < 0) t += 2 * Math.PI; while (t > 2 * Math.PI) t -= 2 * Math.PI; return t; } }
        public double Length => TotalAngle * Radius;
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + TotalAngle;
        Vector3d RefX => Normal.IsParallelTo(Vector3d.ZAxis) ? (Normal.Z > 0 ? Vector3d.XAxis : -Vector3d.XAxis) : Normal.GetPerpendicularVector().GetNormal();
        public override Point3d GetPointAtParameter(double v) => Center + RefX.RotateBy(v, Normal) * Radius;
        public override double GetParameterAtPoint(Point3d p) { var a = Angles.Between(RefX, p - Center, Normal); while (a < StartAngle - 1e-9) a += 2 * Math.PI; return a; }
        public override double GetDistanceAtParameter(double v) => (v - StartAngle) * Radius;
        public override double GetParameterAtDistance(double d) => StartAngle + d / Radius;
        public override Vector3d GetFirstDerivative(double v) => Normal.CrossProduct(RefX.RotateBy(v, Normal)) * Radius;
        public override Point3d GetClosestPointTo(Point3d p, bool extend)
        {
            var v = p - Center; v = v - Normal * v.DotProduct(Normal);
            var q = Center + v.GetNormal() * Radius;
            if (extend) return q;
            var t = GetParameterAtPoint(q);
            return t <= EndParam + 1e-9 ? q : (p.DistanceTo(StartPoint) < p.DistanceTo(EndPoint) ? StartPoint : EndPoint);
        }
        public override Curve3d GetGeCurve() => new CircularArc3d(Center, Normal, RefX, Radius, StartAngle, EndParam);
        public override Plane GetPlane() => new Plane(Center, Normal);
        protected internal override bool SubWorldDraw(WorldDraw wd) { wd.Geometry.CircularArc(Center, Radius, Normal, RefX.RotateBy(StartAngle, Normal), TotalAngle, ArcType.ArcSimple); return true; }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var s = StartPoint.TransformBy(m); var e = EndPoint.TransformBy(m);
            Center = Center.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); Radius = Center.DistanceTo(s);
            var x = RefX; StartAngle = Angles.Between(x, s - Center, Normal); EndAngle = Angles.Between(x, e - Center, Normal);
        }
        protected internal override void SubExplode(DBObjectCollection set) => throw new Exception(ErrorStatus.NotApplicable);
        protected internal override Point3d[] GripPointsOf() => new[] { StartPoint, GetPointAtParameter(StartAngle + TotalAngle / 2), EndPoint, Center };
        protected internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Range(0, 17).Select(i => GetPointAtParameter(StartAngle + TotalAngle * i / 16));
    }

    public class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }
    public class BulgeVertexCollection : IEnumerable
    {
        readonly List<BulgeVertex> _items = new List<BulgeVertex>();
        public int Count => _items.Count;
        public BulgeVertex this[int i] { get => _items[i]; set => _items[i] = value; }
        public int Add(BulgeVertex v) { _items.Add(v); return _items.Count - 1; }
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    /// <summary>A lightweight polyline: 2D vertices in its plane (Normal, Elevation), bulges and widths.</summary>
    public class Polyline : Curve
    {
        class Vtx { public Point2d P; public double Bulge, Sw, Ew; }
        List<Vtx> _v = new List<Vtx>();
        bool _closed;
        public Polyline() { }
        public Polyline(int vertices) { }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public override bool Closed { get => _closed; set => _closed = value; }
        public int NumberOfVertices => _v.Count;
        public bool HasBulges => _v.Any(v => Math.Abs(v.Bulge) > 1e-12);
        public bool IsOnlyLines => !HasBulges;
        int Segs => _closed ? _v.Count : Math.Max(0, _v.Count - 1);
        public double Length => Enumerable.Range(0, Segs).Sum(SegLen);
        protected internal override void CloneState(DBObject source) { _v = _v.Select(v => new Vtx { P = v.P, Bulge = v.Bulge, Sw = v.Sw, Ew = v.Ew }).ToList(); }

        // plane <-> world
        Matrix3d ToWorld => Matrix3d.PlaneToWorld(Normal) * Matrix3d.Displacement(Vector3d.ZAxis * Elevation);
        Point3d W(Point2d p) => new Point3d(p.X, p.Y, 0).TransformBy(ToWorld);
        Point2d P2(Point3d p) { var q = p.TransformBy(ToWorld.Inverse()); return new Point2d(q.X, q.Y); }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => _v.Insert(index, new Vtx { P = pt, Bulge = bulge, Sw = startWidth, Ew = endWidth });
        public void RemoveVertexAt(int index) => _v.RemoveAt(index);
        public Point2d GetPoint2dAt(int index) => _v[index].P;
        public Point3d GetPoint3dAt(int index) => W(_v[index].P);
        public void SetPointAt(int index, Point2d pt) => _v[index].P = pt;
        public double GetBulgeAt(int index) => _v[index].Bulge;
        public void SetBulgeAt(int index, double bulge) => _v[index].Bulge = bulge;
        public double GetStartWidthAt(int index) => _v[index].Sw;
        public void SetStartWidthAt(int index, double w) => _v[index].Sw = w;
        public SegmentType GetSegmentType(int index)
        {
            if (index < 0 || index >= Segs) return SegmentType.Empty;
            var a = _v[index].P; var b = _v[(index + 1) % _v.Count].P;
            if (a.GetDistanceTo(b) < 1e-10) return SegmentType.Coincident;
            return Math.Abs(_v[index].Bulge) > 1e-12 ? SegmentType.Arc : SegmentType.Line;
        }
        public LineSegment2d GetLineSegment2dAt(int index) => new LineSegment2d(_v[index].P, _v[(index + 1) % _v.Count].P);
        public LineSegment3d GetLineSegmentAt(int index) => new LineSegment3d(W(_v[index].P), W(_v[(index + 1) % _v.Count].P));
        public CircularArc2d GetArcSegment2dAt(int index) => new CircularArc2d(_v[index].P, MidOfArc(index), _v[(index + 1) % _v.Count].P);
        public CircularArc3d GetArcSegmentAt(int index) => new CircularArc3d(W(_v[index].P), W(MidOfArc(index)), W(_v[(index + 1) % _v.Count].P));
        /// <summary>The middle of an arc segment: the chord's midpoint moved by the sagitta (bulge × half chord).</summary>
        Point2d MidOfArc(int index)
        {
            var a = _v[index].P; var b = _v[(index + 1) % _v.Count].P; double bulge = _v[index].Bulge;
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            var chord = b - a;
            var perp = new Vector2d(chord.Y, -chord.X).GetNormal();
            return mid + perp * (bulge * chord.Length / 2);
        }
        double SegLen(int i)
        {
            var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P; double c = a.GetDistanceTo(b);
            double bulge = _v[i].Bulge;
            if (Math.Abs(bulge) < 1e-12 || c < 1e-12) return c;
            double theta = 4 * Math.Atan(Math.Abs(bulge)); double r = c / (2 * Math.Sin(theta / 2));
            return r * theta;
        }
        Point3d PointOnSeg(int i, double t)
        {
            var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P; double bulge = _v[i].Bulge;
            if (Math.Abs(bulge) < 1e-12) return W(a + (b - a) * t);
            double theta = 4 * Math.Atan(bulge);
            var c = ArcCenter(i);
            var start = a - c;
            return W(c + start.RotateBy(theta * t));
        }
        Point2d ArcCenter(int i)
        {
            var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P; double bulge = _v[i].Bulge;
            double theta = 4 * Math.Atan(bulge);
            var chord = b - a; double c = chord.Length;
            double r = c / (2 * Math.Sin(theta / 2));
            var mid = new Point2d((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double h = r * Math.Cos(theta / 2);
            var left = new Vector2d(-chord.Y, chord.X).GetNormal();
            return mid + left * h;
        }
        public override double StartParam => 0;
        public override double EndParam => Segs;
        public override Point3d StartPoint { get => _v.Count == 0 ? Point3d.Origin : W(_v[0].P); set { } }
        public override Point3d EndPoint { get => _v.Count == 0 ? Point3d.Origin : _closed ? W(_v[0].P) : W(_v[_v.Count - 1].P); set { } }
        public override Point3d GetPointAtParameter(double v)
        {
            if (Segs == 0) return StartPoint;
            int i = Math.Min((int)Math.Floor(v), Segs - 1); i = Math.Max(0, i);
            return PointOnSeg(i, v - i);
        }
        public override double GetParameterAtPoint(Point3d p)
        {
            var q = P2(p); int best = 0; double bt = 0, bd = double.MaxValue;
            for (int i = 0; i < Segs; i++)
            {
                double t = ParamOnSeg(i, q);
                double d = PointOnSeg(i, t).DistanceTo(p);
                if (d < bd - 1e-12) { bd = d; best = i; bt = t; }
            }
            return best + bt;
        }
        double ParamOnSeg(int i, Point2d q)
        {
            var a = _v[i].P; var b = _v[(i + 1) % _v.Count].P; double bulge = _v[i].Bulge;
            if (Math.Abs(bulge) < 1e-12)
            {
                var ab = b - a; double l2 = ab.DotProduct(ab);
                return l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (q - a).DotProduct(ab) / l2));
            }
            var c = ArcCenter(i); double theta = 4 * Math.Atan(bulge);
            double ang = (a - c).GetAngleTo(q - c); // unsigned
            var cross = (a - c).X * (q - c).Y - (a - c).Y * (q - c).X;
            double signed = cross >= 0 ? ang : -ang;
            if (theta < 0) signed = -signed;
            if (signed < 0) signed += 2 * Math.PI;
            double t = signed / Math.Abs(theta);
            if (t > 1) t = (t - 1) * Math.Abs(theta) < (2 * Math.PI - signed) ? 1 : 0;
            return t;
        }
        public override double GetDistanceAtParameter(double v)
        {
            int i = Math.Max(0, Math.Min((int)Math.Floor(v), Segs - 1));
            return Enumerable.Range(0, i).Sum(SegLen) + SegLen(i) * (v - i);
        }
        public override double GetParameterAtDistance(double d)
        {
            for (int i = 0; i < Segs; i++) { var l = SegLen(i); if (d <= l + 1e-12 || i == Segs - 1) return i + (l < 1e-12 ? 0 : d / l); d -= l; }
            return 0;
        }
        public override Vector3d GetFirstDerivative(double v)
        {
            int i = Math.Max(0, Math.Min((int)Math.Floor(v), Segs - 1));
            double t = v - i, h = 1e-6;
            var p1 = PointOnSeg(i, Math.Max(0, t - h)); var p2 = PointOnSeg(i, Math.Min(1, t + h));
            var d = p2 - p1;
            return d.Length < 1e-15 ? Vector3d.XAxis : d.GetNormal() * SegLen(i);
        }
        /// <summary>
        /// The extend flag is ignored here, so the search stays within the existing segments.
        /// AutoCAD, when extend is true, also considers the curve lengthened past its ends.
        /// </summary>
        public override Point3d GetClosestPointTo(Point3d p, bool extend) => GetPointAtParameter(GetParameterAtPoint(p));
        public override Plane GetPlane() => new Plane(_v.Count > 0 ? GetPoint3dAt(0) : Point3d.Origin + Normal * Elevation, Normal);
        protected internal override IEnumerable<Curve3d> Outline()
        {
            for (int i = 0; i < Segs; i++)
            {
                var t = GetSegmentType(i);
                if (t == SegmentType.Line) yield return GetLineSegmentAt(i);
                else if (t == SegmentType.Arc) yield return GetArcSegmentAt(i);
            }
        }
        internal IEnumerable<Point3d> Tessellate()
        {
            if (_v.Count == 0) yield break;
            yield return W(_v[0].P);
            for (int i = 0; i < Segs; i++)
            {
                if (GetSegmentType(i) == SegmentType.Arc) for (int k = 1; k < 8; k++) yield return PointOnSeg(i, k / 8.0);
                yield return PointOnSeg(i, 1);
            }
        }
        /// <summary>
        /// Vertex widths are stored but never drawn here, so a wide polyline shows only as its
        /// centre line. AutoCAD draws each segment with its start and end widths.
        /// </summary>
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            if (_v.Count == 0) return true;
            if (!HasBulges)
            {
                var pts = new Point3dCollection(_v.Select(v => W(v.P)).ToArray());
                if (_closed && _v.Count > 2) pts.Add(W(_v[0].P));
                wd.Geometry.Polyline(pts, Normal, IntPtr.Zero);
                return true;
            }
            for (int i = 0; i < Segs; i++)
            {
                if (GetSegmentType(i) == SegmentType.Arc)
                {
                    var c = W(ArcCenter(i)); var s = GetPoint3dAt(i);
                    wd.Geometry.CircularArc(c, c.DistanceTo(s), Normal, s - c, 4 * Math.Atan(_v[i].Bulge) * (Normal.Z >= 0 ? 1 : -1), ArcType.ArcSimple);
                }
                else if (GetSegmentType(i) == SegmentType.Line) wd.Geometry.Polyline(new Point3dCollection(new[] { PointOnSeg(i, 0), PointOnSeg(i, 1) }), Normal, IntPtr.Zero);
            }
            return true;
        }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var pts = _v.Select(v => W(v.P).TransformBy(m)).ToList();
            bool mirrored = m.CoordinateSystem3d.Xaxis.CrossProduct(m.CoordinateSystem3d.Yaxis).DotProduct(m.CoordinateSystem3d.Zaxis) < 0;
            double scale = m.GetScale();
            var n = Normal.TransformBy(m).GetNormal(); // a mirror keeps the normal and reverses the arcs (bulges below)
            Normal = n;
            Elevation = 0;
            if (pts.Count > 0) Elevation = new Plane(Point3d.Origin, Normal).IsOn(pts[0]) ? 0 : (pts[0] - Point3d.Origin).DotProduct(Normal);
            for (int i = 0; i < _v.Count; i++)
            {
                _v[i].P = P2(pts[i]); _v[i].Sw *= scale; _v[i].Ew *= scale;
                if (mirrored) _v[i].Bulge = -_v[i].Bulge;
            }
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            for (int i = 0; i < Segs; i++)
            {
                var t = GetSegmentType(i);
                Entity e;
                if (t == SegmentType.Arc)
                {
                    var c = W(ArcCenter(i)); var s = GetPoint3dAt(i); var en = PointOnSeg(i, 1);
                    bool ccw = _v[i].Bulge > 0;
                    var a = new Arc { Center = c, Normal = Normal, Radius = c.DistanceTo(s) };
                    var x = Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal));
                    double sa = Angles.Between(x, s - c, Normal), ea = Angles.Between(x, en - c, Normal);
                    if (ccw) { a.StartAngle = sa; a.EndAngle = ea; } else { a.StartAngle = ea; a.EndAngle = sa; }
                    e = a;
                }
                else if (t == SegmentType.Line) e = new Line(PointOnSeg(i, 0), PointOnSeg(i, 1)) { Normal = Normal };
                else continue;
                e.SetPropertiesFrom(this);
                set.Add(e);
            }
        }
        protected internal override Point3d[] GripPointsOf() => _v.Select(v => W(v.P)).ToArray();
        protected internal override void SubMoveGripPointsAt(IntegerCollection idx, Vector3d off) { foreach (int i in idx) if (i < _v.Count) _v[i].P = P2(W(_v[i].P) + off); }
        protected internal override IEnumerable<Point3d> ExtentPoints() => Tessellate();
        protected internal override void SubGetObjectSnapPoints(ObjectSnapModes m, Point3d pick, Point3d last, Point3dCollection pts)
        {
            if ((m & ObjectSnapModes.ModeEnd) != 0) foreach (var p in GripPointsOf()) pts.Add(p);
            if ((m & ObjectSnapModes.ModeMid) != 0) for (int i = 0; i < Segs; i++) pts.Add(PointOnSeg(i, 0.5));
        }
    }

    /// <summary>Multiline text. Text is the plain text of Contents (MText codes removed).</summary>
    public class MText : Entity
    {
        public const string LineBreak = "\\P";
        public const string BlockBegin = "{";
        public const string BlockEnd = "}";
        public string Contents { get; set; } = "";
        public string Text => Plain(Contents);
        public Point3d Location { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public double TextHeight { get; set; } = 2.5;
        public double Height { get; set; }
        public double Width { get; set; }
        public double Rotation { get => Angles.Between(Vector3d.XAxis, Direction, Normal); set => Direction = Vector3d.XAxis.RotateBy(value, Normal); }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public ObjectId TextStyleId { get; set; }
        public double LineSpacingFactor { get; set; } = 1;
        public LineSpacingStyle LineSpacingStyle { get; set; }
        public FlowDirection FlowDirection { get; set; }
        public ColumnType ColumnType { get; set; }
        string[] Lines => Text.Split('\n');
        /// <summary>
        /// Height here is an estimate from the line count, with about two thirds of a text height
        /// between lines, scaled by LineSpacingFactor. AutoCAD measures the laid-out text. Example:
        /// 3 lines at TextHeight 2.5 with factor 1 give 2.5 × (3 + 2 × 0.667) ≈ 10.84.
        /// </summary>
        public double ActualHeight => TextHeight * (Lines.Length + (Lines.Length - 1) * 0.667 * LineSpacingFactor);
        /// <summary>
        /// Width here is the longest plain line's character count times 0.7 text heights, with no
        /// font metrics. AutoCAD measures the rendered text. Example: a longest line of 10
        /// characters at height 2.5 gives 17.5.
        /// </summary>
        public double ActualWidth => Lines.Max(l => l.Length) * TextHeight * 0.7;
        public Point3dCollection GetBoundingPoints()
        {
            var tl = TopLeft(); var x = Direction.GetNormal(); var y = Normal.CrossProduct(x);
            return new Point3dCollection(new[] { tl, tl + x * ActualWidth, tl - y * ActualHeight, tl + x * ActualWidth - y * ActualHeight });
        }
        internal Point3d TopLeft()
        {
            var x = Direction.GetNormal(); var y = Normal.CrossProduct(x);
            int a = (int)Attachment - 1; int col = a % 3, row = a / 3;
            return Location - x * (ActualWidth * col / 2.0) + y * (ActualHeight * row / 2.0);
        }
        /// <summary>
        /// Only part of the MText format codes is removed here. Braces are dropped, \P becomes a
        /// newline, escaped backslashes and braces are kept, and \L, \O and \K toggles vanish.
        /// Listed codes such as \f or \H are skipped up to the next semicolon. Any other backslash
        /// code is copied as written, whereas AutoCAD's Text gives the text with its formatting
        /// removed.
        /// </summary>
        internal static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') continue;
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'P') { sb.Append('\n'); i++; continue; }
                    if (n == '\\' || n == '{' || n == '}') { sb.Append(n); i++; continue; }
                    if ("LlOoKk".IndexOf(n) >= 0) { i++; continue; }
                    int semi = s.IndexOf(';', i);
                    if ("fFHhWwCcQqTtApS".IndexOf(n) >= 0 && semi > 0) { i = semi; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            var tl = TopLeft(); var x = Direction.GetNormal(); var y = Normal.CrossProduct(x);
            var lines = Lines;
            for (int i = 0; i < lines.Length; i++)
                if (lines[i] != "") wd.Geometry.Text(lines[i], tl - y * (TextHeight * (1 + i * 1.667 * LineSpacingFactor)), TextHeight);
            return true;
        }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var dx = Direction.TransformBy(m);
            TextHeight *= dx.Length / Math.Max(Direction.Length, 1e-12); Width *= m.GetScale();
            Location = Location.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); Direction = dx.GetNormal();
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            var tl = TopLeft(); var x = Direction.GetNormal(); var y = Normal.CrossProduct(x); var lines = Lines;
            for (int i = 0; i < lines.Length; i++)
            {
                var t = new DBText { TextString = lines[i], Position = tl - y * (TextHeight * (1 + i * 1.667 * LineSpacingFactor)), Height = TextHeight, Normal = Normal, Rotation = Rotation, TextStyleId = TextStyleId };
                t.SetPropertiesFrom(this); set.Add(t);
            }
        }
        protected internal override Point3d[] GripPointsOf() => new[] { Location };
        protected internal override void SubMoveGripPointsAt(IntegerCollection idx, Vector3d off) { if (idx.Count > 0) Location += off; }
        protected internal override IEnumerable<Point3d> ExtentPoints() => GetBoundingPoints();
        protected internal override void SubTranslateIds(Func<ObjectId, ObjectId> map) { TextStyleId = map(TextStyleId); }
        protected internal override void SubSetDatabaseDefaults(Database db) { TextStyleId = db.Textstyle; }
    }
    public enum AttachmentPoint { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9, BaseLeft = 10, BaseCenter = 11, BaseRight = 12 }
    public enum LineSpacingStyle { AtLeast = 1, Exactly = 2 }
    public enum FlowDirection { LeftToRight = 1, TopToBottom = 3, ByStyle = 5 }
    public enum ColumnType { NoColumns = 0, StaticColumns = 1, DynamicColumns = 2 }
    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        /// <summary>
        /// The width here is a guess of 0.7 heights per character times WidthFactor, not a measure
        /// of the style's font. Offsets for centred or right-aligned text are therefore
        /// approximate, unlike AutoCAD, which uses the font's metrics.
        /// </summary>
        double Width => TextString.Length * Height * 0.7 * WidthFactor;
        Vector3d X => Vector3d.XAxis.RotateBy(Rotation, Normal);
        /// <summary>Recomputes Position from AlignmentPoint and the justification, as AutoCAD does.</summary>
        public void AdjustAlignment(Database db)
        {
            if (IsDefaultAlignment) return;
            var x = X; var y = Normal.CrossProduct(x);
            // Align and Fit take no horizontal offset here, so with a baseline vertical mode
            // Position becomes AlignmentPoint. In AutoCAD these modes fit the text between the two
            // points.
            double dx = HorizontalMode == TextHorizontalMode.TextCenter || HorizontalMode == TextHorizontalMode.TextMid ? Width / 2 : HorizontalMode == TextHorizontalMode.TextRight ? Width : 0;
            double dy = VerticalMode == TextVerticalMode.TextVerticalMid || HorizontalMode == TextHorizontalMode.TextMid ? Height / 2 : VerticalMode == TextVerticalMode.TextTop ? Height : 0;
            Position = AlignmentPoint - x * dx - y * dy;
        }
        protected internal override bool SubWorldDraw(WorldDraw wd) { wd.Geometry.Text(TextString, Position, Height); return true; }
        // the plug-in also draws its DBTexts through ViewportDraw (DrawHelper.DrawDisposeAction): the same text
        protected internal override void SubViewportDraw(ViewportDraw vd) => SubWorldDraw(new WorldDraw(vd));
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var x = X.TransformBy(m);
            Height *= x.Length; Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal(); Rotation = Angles.Between(Vector3d.XAxis, x, Normal);
        }
        protected internal override void SubExplode(DBObjectCollection set) => throw new Exception(ErrorStatus.NotApplicable);
        protected internal override Point3d[] GripPointsOf() => IsDefaultAlignment ? new[] { Position } : new[] { Position, AlignmentPoint };
        protected internal override IEnumerable<Point3d> ExtentPoints() { var x = X; var y = Normal.CrossProduct(x); return new[] { Position, Position + x * Width, Position + y * Height, Position + x * Width + y * Height }; }
        protected internal override void SubTranslateIds(Func<ObjectId, ObjectId> map) { TextStyleId = map(TextStyleId); }
        protected internal override void SubSetDatabaseDefaults(Database db) { TextStyleId = db.Textstyle; }
    }

    public class Solid : Entity
    {
        readonly Point3d[] _p = new Point3d[4];
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public void SetPointAt(short index, Point3d value) => _p[index] = value;
        protected internal override void CloneState(DBObject source) { }
        public override object Clone() { var c = (Solid)base.Clone(); Array.Copy(_p, c._p, 4); return c; }
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            wd.SubEntityTraits.FillType = FillType.FillAlways;
            wd.Geometry.Polygon(new Point3dCollection(new[] { _p[0], _p[1], _p[3], _p[2] }));
            return true;
        }
        protected internal override void SubTransformBy(Matrix3d m) { for (int i = 0; i < 4; i++) _p[i] = _p[i].TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
        protected internal override Point3d[] GripPointsOf() => (Point3d[])_p.Clone();
    }

    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum HatchStyle { Normal = 0, Outer = 1, Ignore = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16 }

    public class HatchLoop
    {
        public HatchLoop(HatchLoopTypes type) { LoopType = type; }
        public HatchLoopTypes LoopType { get; }
        public BulgeVertexCollection Polyline { get; } = new BulgeVertexCollection();
    }

    public class Hatch : Entity
    {
        List<HatchLoop> _loops = new List<HatchLoop>();
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public string PatternName { get; private set; } = "SOLID";
        public HatchPatternType PatternType { get; private set; } = HatchPatternType.PreDefined;
        public double PatternScale { get; set; } = 1;
        public double PatternAngle { get; set; }
        public HatchStyle HatchStyle { get; set; }
        public bool IsSolidFill => PatternName == "SOLID";
        public void SetHatchPattern(HatchPatternType type, string name) { PatternType = type; PatternName = name; }
        public void AppendLoop(HatchLoop loop) => _loops.Add(loop);
        public void AppendLoop(HatchLoopTypes type, Point2dCollection vertices, DoubleCollection bulges)
        {
            var l = new HatchLoop(type | HatchLoopTypes.Polyline);
            for (int i = 0; i < vertices.Count; i++) l.Polyline.Add(new BulgeVertex(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0));
            _loops.Add(l);
        }
        /// <summary>
        /// Only polylines among the ids become loops here, each copied as its vertices and bulges.
        /// Ids of any other curve are skipped without error. AutoCAD also accepts other closed
        /// boundary curves, such as circles.
        /// </summary>
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids)
        {
            foreach (ObjectId id in ids)
                if (id.Obj is Polyline pl)
                {
                    var l = new HatchLoop(type | HatchLoopTypes.Polyline);
                    for (int i = 0; i < pl.NumberOfVertices; i++) l.Polyline.Add(new BulgeVertex(pl.GetPoint2dAt(i), pl.GetBulgeAt(i)));
                    _loops.Add(l);
                }
        }
        /// <summary>
        /// Does nothing here, so no pattern lines are computed. AutoCAD evaluates the hatch from
        /// its loops and pattern when this is called.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        protected internal override void CloneState(DBObject source)
        {
            _loops = _loops.Select(l => { var n = new HatchLoop(l.LoopType); foreach (BulgeVertex b in l.Polyline) n.Polyline.Add(b); return n; }).ToList();
        }
        Point3d W(Point2d p) => new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
        /// <summary>
        /// PatternScale, PatternAngle and HatchStyle play no part in drawing here. A SOLID hatch is
        /// filled, and any other pattern is drawn as its loops with no pattern lines, unlike
        /// AutoCAD.
        /// </summary>
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            if (IsSolidFill) wd.SubEntityTraits.FillType = FillType.FillAlways;
            foreach (var l in _loops)
            {
                var pl = LoopCurve(l);
                if (pl.HasBulges) pl.SubWorldDraw(wd); // arcs, as the polyline draws them
                else wd.Geometry.Polygon(new Point3dCollection(l.Polyline.Cast<BulgeVertex>().Select(b => W(b.Vertex)).ToArray()));
            }
            wd.SubEntityTraits.FillType = FillType.FillNever;
            return true;
        }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var n = Normal.TransformBy(m).GetNormal();
            var pts = _loops.Select(l => l.Polyline.Cast<BulgeVertex>().Select(b => W(b.Vertex).TransformBy(m)).ToList()).ToList();
            Normal = n; var toPlane = Matrix3d.PlaneToWorld(n).Inverse();
            Elevation = pts.Count > 0 && pts[0].Count > 0 ? pts[0][0].TransformBy(toPlane).Z : 0;
            for (int i = 0; i < _loops.Count; i++)
                for (int k = 0; k < pts[i].Count; k++) { var q = pts[i][k].TransformBy(toPlane); _loops[i].Polyline[k] = new BulgeVertex(new Point2d(q.X, q.Y), _loops[i].Polyline[k].Bulge); }
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            foreach (var l in _loops) { var pl = LoopCurve(l); pl.SetPropertiesFrom(this); set.Add(pl); }
        }
        /// <summary>The loop as the closed polyline it outlines.</summary>
        Polyline LoopCurve(HatchLoop l)
        {
            var pl = new Polyline { Normal = Normal, Elevation = Elevation, Closed = true };
            int i = 0; foreach (BulgeVertex b in l.Polyline) pl.AddVertexAt(i++, b.Vertex, b.Bulge, 0, 0);
            return pl;
        }
        protected internal override Point3d[] GripPointsOf() => _loops.SelectMany(l => l.Polyline.Cast<BulgeVertex>().Select(b => W(b.Vertex))).ToArray();
    }

    /// <summary>An image placed by its pixel-to-model transform, clipped by a boundary given in pixels.</summary>
    public abstract class RasterImage : Entity
    {
        protected Matrix3d _pixelToModel = Matrix3d.Identity;
        protected List<Point2d> _clip = new List<Point2d>();
        public Matrix3d PixelToModelTransform => _pixelToModel;
        public CoordinateSystem3d Orientation => _pixelToModel.CoordinateSystem3d;
        public Point2dCollection GetClipBoundary() => new Point2dCollection(_clip.ToArray());
        protected Point3d W(Point2d p) => _pixelToModel * new Point3d(p.X, p.Y, 0);
        protected internal override void CloneState(DBObject source) { _clip = new List<Point2d>(_clip); }
        protected internal override void SubTransformBy(Matrix3d m) { _pixelToModel = m * _pixelToModel; }
        protected internal override Point3d[] GripPointsOf() => _clip.Select(W).Distinct().ToArray();
    }

    /// <summary>A masking frame: a closed boundary that hides what lies under it.</summary>
    public class Wipeout : RasterImage
    {
        /// <summary>The boundary's points lie in the plane of the normal; pixels are that plane's units.</summary>
        public void SetFrom(Point2dCollection points, Vector3d normal)
        {
            _pixelToModel = Matrix3d.PlaneToWorld(normal.GetNormal()); _clip = points.ToList();
        }
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            wd.SubEntityTraits.FillType = FillType.FillAlways;
            wd.Geometry.Polygon(new Point3dCollection(_clip.Select(W).ToArray()));
            wd.SubEntityTraits.FillType = FillType.FillNever;
            return true;
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            for (int i = 0; i + 1 < _clip.Count; i++) { var l = new Line(W(_clip[i]), W(_clip[i + 1])); l.SetPropertiesFrom(this); set.Add(l); }
        }
    }

    public class BlockReference : Entity
    {
        ObjectId _btr;
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }
        public ObjectId BlockTableRecord { get => _btr; set { (_btr.Obj as BlockTableRecord)?.References.Remove(ObjectId); _btr = value; } }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1, 1, 1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public string Name => (_btr.Obj as BlockTableRecord)?.Name;
        /// <summary>
        /// Always false here, even for a reference to a dynamic block. AutoCAD returns true when
        /// the referenced block is dynamic.
        /// </summary>
        public bool IsDynamicBlock => false;
        /// <summary>
        /// Nothing can be added to this collection here, so every reference reports no attributes.
        /// AutoCAD's collection takes attribute references through AppendAttribute.
        /// </summary>
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();
        public Matrix3d BlockTransform
        {
            set
            {
                var cs = value.CoordinateSystem3d; var x = cs.Xaxis;
                Position = cs.Origin; Normal = cs.Zaxis.GetNormal();
                ScaleFactors = new Scale3d(x.Length, cs.Yaxis.Length, cs.Zaxis.Length);
                Rotation = Angles.Between(Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal)), x, Normal);
            }
            get => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.PlaneToWorld(Normal) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin)
                   * new Matrix3d(new[] { ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1 }) * Matrix3d.Displacement(Point3d.Origin - ((_btr.Obj as BlockTableRecord)?.Origin ?? Point3d.Origin));
        }
        internal void Register() { if (_btr.Obj is BlockTableRecord b && !b.References.Contains(ObjectId)) b.References.Add(ObjectId); }
        IEnumerable<Entity> Content() => (_btr.Obj as BlockTableRecord)?.Entities.Where(e => !e.IsErased).Select(e => (Entity)e.Obj) ?? Enumerable.Empty<Entity>();
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            var m = BlockTransform;
            foreach (var e in Content()) { var c = e.GetTransformedCopy(m); c.WorldDraw(wd); }
            return true;
        }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var x = Vector3d.XAxis.RotateBy(Rotation, Normal).TransformBy(m);
            Position = Position.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal();
            double s = x.Length; ScaleFactors = new Scale3d(ScaleFactors.X * s, ScaleFactors.Y * s, ScaleFactors.Z * s);
            if (m.GetDeterminant() < 0) { x = -x; ScaleFactors = new Scale3d(-ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z); } // a mirror: X scale negative, as AutoCAD does
            Rotation = Angles.Between(Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(Normal)), x, Normal);
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            var m = BlockTransform;
            foreach (var e in Content()) set.Add(e.GetTransformedCopy(m));
        }
        protected internal override Point3d[] GripPointsOf() => new[] { Position };
        protected internal override void SubMoveGripPointsAt(IntegerCollection idx, Vector3d off) { if (idx.Count > 0) Position += off; }
        protected internal override IEnumerable<Point3d> ExtentPoints()
        {
            var m = BlockTransform;
            return Content().SelectMany(e => { try { var x = e.GeometricExtents; x.TransformBy(m); return new[] { x.MinPoint, x.MaxPoint }; } catch { return new Point3d[0]; } });
        }
        protected internal override void SubTranslateIds(Func<ObjectId, ObjectId> map) { _btr = map(_btr); }
    }

    public class AttributeCollection : IEnumerable
    {
        readonly List<ObjectId> _ids = new List<ObjectId>();
        public int Count => _ids.Count;
        public IEnumerator GetEnumerator() => _ids.GetEnumerator();
    }

    public class RotatedDimension : Entity
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { Rotation = rotation; XLine1Point = line1Point; XLine2Point = line2Point; DimLinePoint = dimLinePoint; DimensionText = dimText; DimensionStyle = dimStyle; }
        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; }
        public Point3d XLine2Point { get; set; }
        public Point3d DimLinePoint { get; set; }
        public string DimensionText { get; set; } = "";
        public ObjectId DimensionStyle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        /// <summary>
        /// Reads as the midpoint of the dimension line and ignores any value set. AutoCAD moves the
        /// dimension text to the point given.
        /// </summary>
        public Point3d TextPosition { get { var (a, b) = DimLine(); return a + (b - a) / 2; } set { } }
        /// <summary>
        /// Does nothing here; drawing rebuilds the lines and text from the points each time.
        /// AutoCAD regenerates the dimension's block when this is called.
        /// </summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }
        public double Dimscale { get; set; } = 1;
        public double Dimtxt { get; set; } = 2.5;
        public double Measurement { get { var d = Vector3d.XAxis.RotateBy(Rotation, Normal); return Math.Abs((XLine2Point - XLine1Point).DotProduct(d)); } }
        (Point3d, Point3d) DimLine()
        {
            var d = Vector3d.XAxis.RotateBy(Rotation, Normal);
            Point3d Proj(Point3d p) => DimLinePoint + d * (p - DimLinePoint).DotProduct(d);
            return (Proj(XLine1Point), Proj(XLine2Point));
        }
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            var (a, b) = DimLine();
            wd.Geometry.Polyline(new Point3dCollection(new[] { XLine1Point, a }), Normal, IntPtr.Zero);
            wd.Geometry.Polyline(new Point3dCollection(new[] { XLine2Point, b }), Normal, IntPtr.Zero);
            wd.Geometry.Polyline(new Point3dCollection(new[] { a, b }), Normal, IntPtr.Zero);
            var txt = string.IsNullOrEmpty(DimensionText) || DimensionText == "<>" ? Measurement.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : DimensionText.Replace("<>", Measurement.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            wd.Geometry.Text(txt, a + (b - a) / 2, Dimtxt * Dimscale);
            return true;
        }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var d = Vector3d.XAxis.RotateBy(Rotation, Normal).TransformBy(m);
            XLine1Point = XLine1Point.TransformBy(m); XLine2Point = XLine2Point.TransformBy(m); DimLinePoint = DimLinePoint.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal(); Rotation = Angles.Between(Vector3d.XAxis, d, Normal);
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            var (a, b) = DimLine();
            set.Add(new Line(XLine1Point, a)); set.Add(new Line(XLine2Point, b)); set.Add(new Line(a, b));
        }
        protected internal override Point3d[] GripPointsOf() { var (a, b) = DimLine(); return new[] { XLine1Point, XLine2Point, a, b }; }
        protected internal override void SubTranslateIds(Func<ObjectId, ObjectId> map) { DimensionStyle = map(DimensionStyle); }
    }

    public class MLeaderStyle : DBObject
    {
        public string Name { get; set; }
        public double ArrowSize { get; set; } = 4;
        public double TextHeight { get; set; } = 4;
        public ObjectId TextStyleId { get; set; }
        public double DoglegLength { get; set; } = 8;
        public double LandingGap { get; set; } = 2;
        public bool EnableLanding { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
    }
    public class TableStyle : DBObject
    {
        public string Name { get; set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A table: rows and columns of text cells placed from its top-left corner.</summary>
    public class Table : BlockReference
    {
        /// <summary>
        /// No member of this class sets rows, columns or cell text, so every table here has zero
        /// rows and columns. AutoCAD's table is sized with SetSize and filled through its cells.
        /// </summary>
        double[] _rows = new double[0], _cols = new double[0];
        string[,] _text = new string[0, 0];
        public Table() : base(Point3d.Origin, ObjectId.Null) { }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public double CellTextHeight { get; set; } = 2.5;
        public int NumRows => _rows.Length;
        public int NumColumns => _cols.Length;
        public double Width => _cols.Sum();
        public double Height => _rows.Sum();
        protected internal override void CloneState(DBObject source)
        {
            _rows = (double[])_rows.Clone(); _cols = (double[])_cols.Clone(); _text = (string[,])_text.Clone();
        }
        Vector3d X => Direction.GetNormal();
        Vector3d Y => Normal.CrossProduct(X);
        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            var o = Position; double s = ScaleFactors.X;
            double y = 0;
            for (int r = 0; r <= NumRows; r++)
            {
                wd.Geometry.Polyline(new Point3dCollection(new[] { o - Y * y * s, o + X * Width * s - Y * y * s }), Normal, IntPtr.Zero);
                if (r < NumRows) y += _rows[r];
            }
            double x = 0;
            for (int c = 0; c <= NumColumns; c++)
            {
                wd.Geometry.Polyline(new Point3dCollection(new[] { o + X * x * s, o + X * x * s - Y * Height * s }), Normal, IntPtr.Zero);
                if (c < NumColumns) x += _cols[c];
            }
            y = 0;
            for (int r = 0; r < NumRows; r++)
            {
                x = 0;
                for (int c = 0; c < NumColumns; c++)
                {
                    if (!string.IsNullOrEmpty(_text[r, c])) wd.Geometry.Text(_text[r, c], o + X * (x + 1) * s - Y * (y + _rows[r] / 2 + CellTextHeight / 2) * s, CellTextHeight * s);
                    x += _cols[c];
                }
                y += _rows[r];
            }
            return true;
        }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            var d = Direction.TransformBy(m); double k = d.Length;
            Position = Position.TransformBy(m); Direction = d.GetNormal(); Normal = Normal.TransformBy(m).GetNormal();
            _rows = _rows.Select(h => h * k).ToArray(); _cols = _cols.Select(w => w * k).ToArray(); CellTextHeight *= k; // as AutoCAD: scaling resizes the cells
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            var o = Position; double s = ScaleFactors.X;
            double y = 0;
            for (int r = 0; r <= NumRows; r++) { set.Add(new Line(o - Y * y * s, o + X * Width * s - Y * y * s)); if (r < NumRows) y += _rows[r]; }
            double x = 0;
            for (int c = 0; c <= NumColumns; c++) { set.Add(new Line(o + X * x * s, o + X * x * s - Y * Height * s)); if (c < NumColumns) x += _cols[c]; }
        }
        protected internal override Point3d[] GripPointsOf() { double s = ScaleFactors.X; return new[] { Position, Position + X * Width * s, Position - Y * Height * s, Position + X * Width * s - Y * Height * s }; }
        protected internal override IEnumerable<Point3d> ExtentPoints() => GripPointsOf();
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class Angles
    {
        /// <summary>The angle from one vector to another, counter-clockwise about the normal, in [0, 2π).</summary>
        internal static double Between(Vector3d from, Vector3d to, Vector3d normal)
        {
            var x = from.GetNormal(); var y = normal.GetNormal().CrossProduct(x);
            var a = Math.Atan2(to.DotProduct(y), to.DotProduct(x));
            return a < 0 ? a + 2 * Math.PI : a;
        }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max) { MinPoint = min; MaxPoint = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; }
        public Point2d MaxPoint { get; }
    }

    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }

    /// <summary>The working drawing's layouts (its ACAD_LAYOUT dictionary); the current one is the one whose block is the current space.</summary>
    public class LayoutManager
    {
        public static LayoutManager Current { get; } = new LayoutManager();
        static Database Db => HostApplicationServices.WorkingDatabase;
        static IEnumerable<Layout> Layouts => Db?.LayoutDictionaryId.Obj is DBDictionary d ? d.Entries.Values.Select(i => (Layout)i.Obj) : Enumerable.Empty<Layout>();
        public string CurrentLayout
        {
            get => Layouts.FirstOrDefault(l => l.BlockTableRecordId == Db.CurrentSpaceId)?.LayoutName ?? "Model";
            set
            {   // CTAB: the layout's block becomes the current space
                var l = Layouts.FirstOrDefault(x => string.Equals(x.LayoutName, value, StringComparison.OrdinalIgnoreCase)) ?? throw new Exception(ErrorStatus.InvalidInput, "no layout " + value);
                Db.CurrentSpaceId = l.BlockTableRecordId;
                Db.TileMode = ((BlockTableRecord)l.BlockTableRecordId.Obj).Name == BlockTableRecord.ModelSpace;
            }
        }
        public ObjectId GetLayoutId(string name) => Layouts.FirstOrDefault(l => string.Equals(l.LayoutName, name, StringComparison.OrdinalIgnoreCase))?.ObjectId ?? ObjectId.Null;
    }

    public static class SymbolUtilityServices
    {
        public const string LinetypeContinuousName = "Continuous";
    }

    /// <summary>The host's services: the working database and the product's registry key.</summary>
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        /// <summary>
        /// The setter ignores its value, so the working database always follows the active document
        /// here. AutoCAD lets code make another database the working one.
        /// </summary>
        public static Database WorkingDatabase { get => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database; set { } }
        /// <summary>
        /// One fixed string here, not read from the running host. AutoCAD returns the registry key
        /// of the product actually running.
        /// </summary>
        public string RegistryProductRootKey => @"Software\Autodesk\AutoCAD\R24.0\ACAD-7101:409";
    }
}
