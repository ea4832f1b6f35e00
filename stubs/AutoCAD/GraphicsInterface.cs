// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.GraphicsInterface), written from the Telrarex plug-in's calls.
// Drawing is recorded: every primitive becomes a line of text that the host prints.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum FillType { FillAlways = 1, FillNever = 2 }
    public enum RegenType { InvalidRegenType = 0, StandardDisplay = 2, HideOrShadeCommand = 3, ShadedDisplay = 4, ForExplode = 5, SaveWorldDrawForProxy = 6 }
    public enum ArcType { ArcSimple = 0, ArcSector = 1, ArcChord = 2 }

    public abstract class Drawable : RXObject
    {
        public bool WorldDraw(WorldDraw wd) => DispatchWorldDraw(wd);
        public void ViewportDraw(ViewportDraw vd) => DispatchViewportDraw(vd);
        internal virtual bool DispatchWorldDraw(WorldDraw wd) => SubWorldDraw(wd);
        internal virtual void DispatchViewportDraw(ViewportDraw vd) => SubViewportDraw(vd);
        protected internal virtual bool SubWorldDraw(WorldDraw wd) => true;
        protected internal virtual void SubViewportDraw(ViewportDraw vd) { }
        protected internal virtual int SubViewportDrawLogicalFlags(ViewportDraw vd) => 0;
    }

    public class DrawableTraits : RXObject
    {
        public Color Color { get; set; }
        public ObjectId Layer { get; set; }
    }

    public class SubEntityTraits : RXObject
    {
        public FillType FillType { get; set; } = FillType.FillNever;
        public EntityColor TrueColor { get; set; }
        public short Color { get; set; }
        public ObjectId LineType { get; set; }
        public ObjectId Layer { get; set; }
        public LineWeight LineWeight { get; set; }
        /// <summary>
        /// Both overloads ignore the marker in this stub. In AutoCAD, the marker tags the
        /// primitives drawn after it so that they can be picked as subentities.
        /// </summary>
        public void SetSelectionMarker(IntPtr marker) { }
        public void SetSelectionMarker(int marker) { }
    }

    public class Context : RXObject
    {
        internal Context(Database db) { Database = db; }
        public Database Database { get; }
        /// <summary>
        /// Always false in this stub. AutoCAD returns true while the drawing is being generated for
        /// a plot.
        /// </summary>
        public bool IsPlotGeneration => false;
    }

    public class Viewport : RXObject
    {
        /// <summary>The host's view shows 10 pixels per drawing unit.</summary>
        public Point2d GetNumPixelsInUnitSquare(Point3d givenWorldPoint) => new Point2d(10, 10);
    }

    /// <summary>Records what is drawn, one line of text a primitive.</summary>
    public class Geometry : RXObject
    {
        readonly CommonDraw _owner;
        internal Geometry(CommonDraw owner) { _owner = owner; }
        internal static string FormatPoint(Point3d p) => Math.Abs(p.Z) < 1e-9 ? FormatNumber(p.X) + "," + FormatNumber(p.Y) : FormatNumber(p.X) + "," + FormatNumber(p.Y) + "," + FormatNumber(p.Z);
        internal static string FormatNumber(double d) { var s = d.ToString("0.000", CultureInfo.InvariantCulture); return s == "-0.000" ? "0.000" : s; }
        void Add(string s, Func<Point3d, double> dist) => _owner.Primitives.Add(new Primitive { Text = s, DistanceTo = dist });

        /// <summary>
        /// The normal and subEntityMarker arguments are ignored here. In AutoCAD, the marker tags
        /// the polyline for subentity selection.
        /// </summary>
        public bool Polyline(Point3dCollection points, Vector3d normal, IntPtr subEntityMarker)
        {
            var pts = points.ToArray();
            Add((pts.Length == 2 ? "line " : "pline ") + string.Join(" ", pts.Select(FormatPoint)), p => Primitive.DistanceToPath(pts, p));
            return true;
        }
        public bool Polygon(Point3dCollection points)
        {
            var pts = points.ToArray();
            Add("polygon " + string.Join(" ", pts.Select(FormatPoint)) + (_owner.SubEntityTraits.FillType == FillType.FillAlways ? " filled" : ""),
                p => Primitive.Inside(pts, p) ? 0 : Primitive.DistanceToPath(pts.Concat(pts.Take(1)).ToArray(), p));
            return true;
        }
        /// <summary>
        /// The normal is ignored and the distance is taken in the XY plane, as if the normal were
        /// Z. AutoCAD draws the circle in the plane perpendicular to the given normal.
        /// </summary>
        public bool Circle(Point3d center, double radius, Vector3d normal) { Add("circle " + FormatPoint(center) + " r=" + FormatNumber(radius) + (_owner.SubEntityTraits.FillType == FillType.FillAlways ? " filled" : ""), p => Math.Abs(Primitive.Flat(center).DistanceTo(p) - radius)); return true; }
        public bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            var sv = startVector.GetNormal();
            var start = center + sv * radius;
            var end = center + sv.RotateBy(sweepAngle, normal) * radius;
            var pts = Enumerable.Range(0, 33).Select(i => center + sv.RotateBy(sweepAngle * i / 32, normal) * radius).ToArray();
            Add("arc " + FormatPoint(center) + " r=" + FormatNumber(radius) + " from " + FormatPoint(start) + " to " + FormatPoint(end) + (arcType == ArcType.ArcSector ? " sector" : ""), p => Primitive.DistanceToPath(pts, p));
            return true;
        }
        internal void Text(string text, Point3d position, double height)
        {
            var w = Math.Max(1, text.Length) * height * 0.7;
            var box = new[] { position, position + new Vector3d(w, 0, 0), position + new Vector3d(w, height, 0), position + new Vector3d(0, height, 0) };
            Add("text \"" + text + "\" at " + FormatPoint(position) + " h=" + FormatNumber(height), p => Primitive.Inside(box, p) ? 0 : Primitive.DistanceToPath(box.Concat(box.Take(1)).ToArray(), p));
        }
        public bool Draw(Drawable value) => value.WorldDraw(_owner as WorldDraw ?? new WorldDraw(_owner));
    }

    /// <summary>One drawn primitive: its printed form and its distance from a point (in the XY plane).</summary>
    internal class Primitive
    {
        internal string Text;
        internal Func<Point3d, double> DistanceTo;
        internal static Point3d Flat(Point3d p) => new Point3d(p.X, p.Y, 0);
        internal static double DistanceToPath(Point3d[] pts, Point3d p)
        {
            if (pts.Length == 1) return Flat(pts[0]).DistanceTo(p);
            double best = double.MaxValue;
            for (int i = 0; i + 1 < pts.Length; i++)
            {
                var a = Flat(pts[i]); var b = Flat(pts[i + 1]); var ab = b - a; double l2 = ab.DotProduct(ab);
                double t = l2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / l2));
                best = Math.Min(best, (a + ab * t).DistanceTo(p));
            }
            return best;
        }
        internal static bool Inside(Point3d[] poly, Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) inside = !inside;
            return inside;
        }
    }

    public abstract class CommonDraw : RXObject
    {
        protected CommonDraw(Database db) { Context = new Context(db); Geometry = new Geometry(this); }
        internal List<Primitive> Primitives { get; set; } = new List<Primitive>();
        public Geometry Geometry { get; }
        public Geometry RawGeometry => Geometry;
        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();
        public RegenType RegenType { get; set; } = RegenType.StandardDisplay;
        public bool IsDragging { get; set; }
        public Context Context { get; }
    }

    public class WorldDraw : CommonDraw
    {
        public WorldDraw(Database db) : base(db) { }
        internal WorldDraw(CommonDraw other) : base(other.Context.Database) { Primitives = other.Primitives; IsDragging = other.IsDragging; }
        /// <summary>Draws an object through the overrules and returns the recorded primitives.</summary>
        internal static List<string> Record(Drawable d, Database db) => RecordGeometry(d, db).Select(p => p.Text).ToList();
        internal static List<Primitive> RecordGeometry(Drawable d, Database db)
        {
            var wd = new WorldDraw(db);
            if (!d.WorldDraw(wd)) d.ViewportDraw(new ViewportDraw(wd));
            return wd.Primitives;
        }
    }

    public class ViewportDraw : CommonDraw
    {
        public ViewportDraw(CommonDraw other) : base(other.Context.Database) { Primitives = other.Primitives; IsDragging = other.IsDragging; }
        public Viewport Viewport { get; } = new Viewport();
    }

    public abstract class DrawableOverrule : Overrule
    {
        public virtual bool WorldDraw(Drawable drawable, WorldDraw wd) => drawable.SubWorldDraw(wd);
        public virtual void ViewportDraw(Drawable drawable, ViewportDraw vd) => drawable.SubViewportDraw(vd);
        /// <summary>
        /// Returns 0 without calling the drawable. AutoCAD's base implementation passes the call on
        /// to the drawable's own attribute setting.
        /// </summary>
        public virtual int SetAttributes(Drawable drawable, DrawableTraits traits) => 0;
        public virtual int ViewportDrawLogicalFlags(Drawable drawable, ViewportDraw vd) => drawable.SubViewportDrawLogicalFlags(vd);
    }
}
