// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): the multileader — leaders (clusters) of
// leader lines with vertices (the first vertex is the arrow end), an optional dogleg, and MText content.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }
    public enum LeaderType { InVisibleLeader = 0, StraightLeader = 1, SplineLeader = 2 }
    public enum LeaderDirectionType { UnknownLeader = 0, LeftLeader = 1, RightLeader = 2, TopLeader = 3, BottomLeader = 4 }
    public enum TextAttachmentDirection { AttachmentHorizontal = 0, AttachmentVertical = 1 }
    public enum TextAttachmentType
    {
        AttachmentTopOfTop = 0, AttachmentMiddleOfTop = 1, AttachmentBottomOfTop = 2, AttachmentBottomOfTopLine = 3,
        AttachmentMiddle = 4, AttachmentMiddleOfBottom = 5, AttachmentBottomOfBottom = 6, AttachmentBottomLine = 7, AttachmentAllLine = 8,
        AttachmentCenter = 9, AttachmentLinedCenter = 10
    }
    public enum TextAlignmentType { LeftAlignment = 0, CenterAlignment = 1, RightAlignment = 2 }
    public enum AngleConstraint { DegreesAny = 0, Degrees015 = 1, Degrees030 = 2, Degrees045 = 3, Degrees060 = 4, Degrees090 = 6, DegreesHorz = 12 }

    public class MLeader : Entity
    {
        class LeaderLine { public int Index; public List<Point3d> V = new List<Point3d>(); }
        class Cluster { public int Index; public Vector3d Dogleg = Vector3d.XAxis; public double DoglegLength = -1; public List<LeaderLine> Lines = new List<LeaderLine>(); }
        List<Cluster> _leaders = new List<Cluster>();
        int _nextLeader, _nextLine;
        MText _mtext;
        Plane _plane = new Plane(Point3d.Origin, Vector3d.ZAxis);
        readonly Dictionary<LeaderDirectionType, TextAttachmentType> _attach = new Dictionary<LeaderDirectionType, TextAttachmentType>();

        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public LeaderType LeaderLineType { get; set; } = LeaderType.StraightLeader;
        public ObjectId LeaderLineTypeId { get; set; }
        public ObjectId ArrowSymbolId { get; set; }
        public double ArrowSize { get; set; } = 4;
        public double TextHeight { get => _mtext?.TextHeight ?? _textHeight; set { _textHeight = value; if (_mtext != null) _mtext.TextHeight = value; } }
        double _textHeight = 4;
        public ObjectId TextStyleId { get => _mtext?.TextStyleId ?? _textStyle; set { _textStyle = value; if (_mtext != null) _mtext.TextStyleId = value; } }
        ObjectId _textStyle;
        public bool EnableLanding { get; set; } = true;
        public bool EnableDogleg { get; set; } = true;
        public double DoglegLength { get; set; } = 8;
        public double LandingGap { get; set; } = 2;
        public bool EnableFrameText { get; set; }
        public double Scale { get; set; } = 1;
        public TextAttachmentDirection TextAttachmentDirection { get; set; }
        public TextAttachmentType TextAttachmentType { get; set; } = TextAttachmentType.AttachmentMiddle;
        public TextAlignmentType TextAlignmentType { get; set; }
        public ObjectId MLeaderStyle { get; set; }
        public Vector3d Normal => _plane.Normal;
        public int LeaderCount => _leaders.Count;
        public int LeaderLineCount => _leaders.Sum(l => l.Lines.Count);

        /// <summary>The content; reading gives a copy, as in AutoCAD, and setting replaces it.</summary>
        public MText MText
        {
            get => (MText)Placed()?.Clone();
            set
            {
                _mtext = value == null ? null : (MText)value.Clone();
                if (_mtext != null) { _textHeight = _mtext.TextHeight; _textStyle = _mtext.TextStyleId; }
            }
        }
        public Point3d TextLocation
        {
            get => Placed()?.Location ?? Point3d.Origin;
            set
            {
                if (_mtext == null) _mtext = new MText { TextHeight = _textHeight, TextStyleId = _textStyle };
                // the leaders' last vertices follow the content, as in AutoCAD
                var d = value - Placed().Location; _mtext.Location = value;
                foreach (var l in _leaders.SelectMany(c => c.Lines).Where(l => l.V.Count > 1)) l.V[l.V.Count - 1] += d;
            }
        }
        public override Plane GetPlane() => _plane;
        public void SetPlane(Plane plane) => _plane = plane;

        protected internal override void CloneState(DBObject source)
        {
            _leaders = _leaders.Select(c => new Cluster { Index = c.Index, Dogleg = c.Dogleg, DoglegLength = c.DoglegLength, Lines = c.Lines.Select(l => new LeaderLine { Index = l.Index, V = new List<Point3d>(l.V) }).ToList() }).ToList();
            _mtext = (MText)_mtext?.Clone();
        }

        LeaderLine Line(int i) => _leaders.SelectMany(c => c.Lines).FirstOrDefault(l => l.Index == i) ?? throw new Exception(ErrorStatus.InvalidInput, "leader line " + i);
        Cluster Owner(int lineIndex) => _leaders.First(c => c.Lines.Any(l => l.Index == lineIndex));
        Cluster Leader(int i) => _leaders.FirstOrDefault(c => c.Index == i) ?? throw new Exception(ErrorStatus.InvalidInput, "leader " + i);

        public int AddLeader() { var c = new Cluster { Index = _nextLeader++ }; _leaders.Add(c); return c.Index; }
        public int AddLeaderLine(int leaderIndex)
        {
            var l = new LeaderLine { Index = _nextLine++ };
            Leader(leaderIndex).Lines.Add(l);
            return l.Index;
        }
        /// <summary>Adds a leader line starting at the point, to the first leader (made if there is none).</summary>
        public int AddLeaderLine(Point3d point)
        {
            if (_leaders.Count == 0) AddLeader();
            int i = AddLeaderLine(_leaders[0].Index);
            var l = Line(i);
            Placed();
            l.V.Add(point);
            l.V.Add(Landing(_leaders[0]));
            return i;
        }
        public void RemoveLeaderLine(int leaderLineIndex) { var c = Owner(leaderLineIndex); c.Lines.RemoveAll(l => l.Index == leaderLineIndex); }
        public void RemoveLeader(int leaderIndex) => _leaders.RemoveAll(c => c.Index == leaderIndex);
        public ArrayList GetLeaderIndexes() => new ArrayList(_leaders.Select(c => c.Index).ToList());
        public ArrayList GetLeaderLineIndexes(int leaderIndex) => new ArrayList(Leader(leaderIndex).Lines.Select(l => l.Index).ToList());

        public int VerticesCount(int leaderLineIndex) => Line(leaderLineIndex).V.Count;
        public Point3d GetFirstVertex(int leaderLineIndex) => Line(leaderLineIndex).V[0];
        public Point3d GetLastVertex(int leaderLineIndex) => Line(leaderLineIndex).V.Last();
        public Point3d GetVertex(int leaderLineIndex, int index) => Line(leaderLineIndex).V[index];
        public void SetFirstVertex(int leaderLineIndex, Point3d point) { var l = Line(leaderLineIndex); if (l.V.Count == 0) l.V.Add(point); else l.V[0] = point; }
        /// <summary>The last vertex is the leader's landing, shared by its lines (the content follows it).</summary>
        public void SetLastVertex(int leaderLineIndex, Point3d point)
        {
            var l = Line(leaderLineIndex); if (l.V.Count == 0) l.V.Add(point); else l.V[l.V.Count - 1] = point;
            foreach (var k in Owner(leaderLineIndex).Lines.Where(k => k.V.Count > 1)) k.V[k.V.Count - 1] = point;
        }
        public void SetVertex(int leaderLineIndex, int index, Point3d point) => Line(leaderLineIndex).V[index] = point;
        public void AddFirstVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).V.Insert(0, point);
        public void AddLastVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).V.Add(point);

        public void SetDogleg(int leaderIndex, Vector3d direction) => Leader(leaderIndex).Dogleg = direction;
        public double GetDoglegLength(int leaderIndex) { var d = Leader(leaderIndex).DoglegLength; return d < 0 ? DoglegLength : d; }
        public void SetTextAttachmentType(TextAttachmentType type, LeaderDirectionType direction) => _attach[direction] = type;
        public TextAttachmentType GetTextAttachmentType(LeaderDirectionType direction) => _attach.TryGetValue(direction, out var t) ? t : TextAttachmentType;

        /// <summary>Where the leader's landing meets the content as it lies: beside the text, on the side the dogleg comes from.</summary>
        Point3d ConnectionFor(Cluster c)
        {
            if (_mtext == null || ContentType != ContentType.MTextContent) return _mtext?.Location ?? Point3d.Origin;
            var x = _mtext.Direction.GetNormal(); var y = Normal.CrossProduct(x);
            var tl = _mtext.TopLeft(); double w = _mtext.ActualWidth, h = _mtext.ActualHeight;
            // Only a left or right side is chosen from the dogleg, and TextAttachmentDirection is
            // never read, so vertical attachment places the leader the same way as horizontal;
            // AutoCAD attaches vertically attached leaders at the top or bottom of the text
            // instead.
            bool left = c.Dogleg.DotProduct(x) >= 0;
            var dir = left ? LeaderDirectionType.LeftLeader : LeaderDirectionType.RightLeader;
            var att = GetTextAttachmentType(dir);
            double th = _mtext.TextHeight, dy;
            switch (att)
            {
                case TextAttachmentType.AttachmentTopOfTop: dy = 0; break;
                case TextAttachmentType.AttachmentMiddleOfTop: dy = th / 2; break;
                case TextAttachmentType.AttachmentBottomOfTop: case TextAttachmentType.AttachmentBottomOfTopLine: dy = th; break;
                case TextAttachmentType.AttachmentMiddleOfBottom: dy = h - th / 2; break;
                case TextAttachmentType.AttachmentBottomOfBottom: case TextAttachmentType.AttachmentBottomLine: case TextAttachmentType.AttachmentAllLine: dy = h; break;
                default: dy = h / 2; break;
            }
            var p = tl - y * dy + (left ? Vector3d.XAxis * 0 : x * w);
            return p - x * ((left ? 1 : -1) * (LandingGap * Scale));
        }
        /// <summary>The connection on the content's side toward the direction (a leader there has its dogleg the other way).</summary>
        public Point3d ConnectionPoint(Vector3d direction) { Placed(); return ConnectionFor(new Cluster { Dogleg = -direction }); }
        /// <summary>Where the leader lines of the cluster end: a dogleg's length short of the connection.</summary>
        Point3d Landing(Cluster c) => ConnectionFor(c) - c.Dogleg.GetNormal() * (EnableDogleg && EnableLanding ? GetDoglegLength(c.Index) * Scale : 0);
        /// <summary>The content, placed where the first leader line lands when there is one (it follows that last vertex, as in AutoCAD).</summary>
        MText Placed()
        {
            var c = _leaders.FirstOrDefault(k => k.Lines.Any(l => l.V.Count > 1));
            if (_mtext != null && c != null) _mtext.Location += c.Lines.First(l => l.V.Count > 1).V.Last() - Landing(c);
            return _mtext;
        }

        protected internal override bool SubWorldDraw(WorldDraw wd)
        {
            Placed();
            foreach (var c in _leaders)
            {
                var conn = ConnectionFor(c);
                var doglegStart = Landing(c); var dl = conn.DistanceTo(doglegStart);
                foreach (var l in c.Lines)
                {
                    if (LeaderLineType == LeaderType.InVisibleLeader || l.V.Count == 0) continue;
                    var pts = new Point3dCollection(l.V.ToArray());
                    if (!pts[pts.Count - 1].IsEqualTo(doglegStart)) pts.Add(doglegStart);
                    // Every visible leader line is drawn as a polyline through its vertices, so
                    // SplineLeader looks the same as StraightLeader here, while AutoCAD draws
                    // spline leaders as curves.
                    if (pts.Count > 1) wd.Geometry.Polyline(pts, Normal, IntPtr.Zero);
                    if (ArrowSize > 0 && pts.Count > 1) Arrow(wd, pts[0], pts[1]);
                }
                if (dl > 0 && LeaderLineType != LeaderType.InVisibleLeader && c.Lines.Count > 0) wd.Geometry.Polyline(new Point3dCollection(new[] { doglegStart, conn }), Normal, IntPtr.Zero);
            }
            // Only MText content is drawn, and EnableFrameText adds no frame; block and tolerance
            // content draw nothing here, unlike AutoCAD, which draws the block, the tolerance and
            // the text frame.
            if (ContentType == ContentType.MTextContent && _mtext != null) { _mtext.Normal = Normal; _mtext.WorldDraw(wd); }
            return true;
        }
        void Arrow(WorldDraw wd, Point3d tip, Point3d toward)
        {
            var d = toward - tip; if (d.Length < 1e-9) return; d = d.GetNormal();
            var s = ArrowSize * Scale; var p = Normal.CrossProduct(d) * (s / 6);
            if (ArrowSymbolId.Obj is BlockTableRecord block)
            {
                // the block's −X body lies along the leader, its origin at the tip
                var m = Matrix3d.AlignCoordinateSystem(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, tip, -d * s, Normal.CrossProduct(-d) * s, Normal * s);
                foreach (var id in block.Entities) if (!id.IsErased) ((Entity)id.Obj).GetTransformedCopy(m).WorldDraw(wd);
                return;
            }
            var old = wd.SubEntityTraits.FillType; wd.SubEntityTraits.FillType = FillType.FillAlways;
            wd.Geometry.Polygon(new Point3dCollection(new[] { tip, tip + d * s + p, tip + d * s - p }));
            wd.SubEntityTraits.FillType = old;
        }
        protected internal override void SubTransformBy(Matrix3d m)
        {
            foreach (var c in _leaders) { c.Dogleg = c.Dogleg.TransformBy(m).GetNormal(); foreach (var l in c.Lines) l.V = l.V.Select(p => p.TransformBy(m)).ToList(); }
            var s = m.GetScale();
            if (_mtext != null) _mtext.TransformBy(m);
            ArrowSize *= s; DoglegLength *= s; LandingGap *= s; _textHeight *= s;
            // the plane turns with the entity (its Y axis and normal follow the matrix, so a mirror keeps the normal)
            Vector3d n = _plane.Normal.TransformBy(m).GetNormal(), v = _plane.GetCoordinateSystem().Yaxis.TransformBy(m).GetNormal();
            _plane = new Plane(_plane.PointOnPlane.TransformBy(m), v.CrossProduct(n), v);
        }
        protected internal override void SubExplode(DBObjectCollection set)
        {
            foreach (var c in _leaders)
                foreach (var l in c.Lines)
                    for (int i = 0; i + 1 < l.V.Count; i++) { var ln = new Line(l.V[i], l.V[i + 1]); ln.SetPropertiesFrom(this); set.Add(ln); }
            // Explode gives only one Line per leader segment plus the MText; the arrowheads and
            // the landing that SubWorldDraw draws are not produced, whereas AutoCAD's explode also
            // gives the arrowheads and the landing line.
            if (_mtext != null && ContentType == ContentType.MTextContent) { var t = (MText)Placed().Clone(); t.SetPropertiesFrom(this); set.Add(t); }
        }
        protected internal override Point3d[] GripPointsOf()
        {
            var pts = _leaders.SelectMany(c => c.Lines.SelectMany(l => l.V)).ToList();
            if (_mtext != null) pts.Add(Placed().Location);
            return pts.ToArray();
        }
        protected internal override void SubMoveGripPointsAt(IntegerCollection idx, Vector3d off)
        {
            var all = _leaders.SelectMany(c => c.Lines.SelectMany(l => l.V.Select((p, k) => (l, k)))).ToList();
            foreach (int i in idx)
                if (i < all.Count) all[i].l.V[all[i].k] += off;
                else if (_mtext != null) TextLocation += off;
        }
        protected internal override IEnumerable<Point3d> ExtentPoints()
        {
            var pts = _leaders.SelectMany(c => c.Lines.SelectMany(l => l.V)).ToList();
            if (_mtext != null && ContentType == ContentType.MTextContent) pts.AddRange(Placed().GetBoundingPoints());
            return pts;
        }
        protected internal override void SubTranslateIds(Func<ObjectId, ObjectId> map)
        {
            _textStyle = map(_textStyle); LeaderLineTypeId = map(LeaderLineTypeId); ArrowSymbolId = map(ArrowSymbolId); MLeaderStyle = map(MLeaderStyle);
            if (_mtext != null) _mtext.TextStyleId = map(_mtext.TextStyleId);
        }
        protected internal override void SubSetDatabaseDefaults(Database db) { TextStyleId = db.Textstyle; MLeaderStyle = db.MLeaderstyle; }
    }
}
