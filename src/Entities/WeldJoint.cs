/*
 * Draws a weld-joint symbol along a wrapped AutoCAD polyline, using the polyline's geometry plus
 * stored weld-type and dimension values. Explode and WorldDraw both go through DrawOffsetForm.
 * That method walks the segments with their neighbours and trims each segment's range where the
 * offset bands meet. DrawWeldSegment then emits the strokes, crosses and dashed base line as
 * temporary entities. The side of each segment that carries the symbol is kept in that segment's
 * start width. Grip drags across a segment and mirroring transforms flip that side.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.GraphicsInterface;
using Telrarex.Entities;
using Telrarex.Helpers;
using Telrarex.GripPoints;
using Telrarex.Properties;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Telrarex.Entities
{
    /// <summary>
    /// Wraps a Polyline and keeps all weld state either in the X-properties below or in the
    /// polyline's own per-segment start widths.
    /// </summary>
    public class WeldJoint : ExactWrapper<Polyline>, IWeldJoint, IMoniker
    {
        #region Constructors

        /// <summary>
        /// Both constructors only forward the wrapped entity, and optionally an overrule, to the
        /// base wrapper.
        /// </summary>
        public WeldJoint(Entity acadEnt) : base(acadEnt) { }

        public WeldJoint(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule) { }

        #endregion


        /// <summary>
        /// Display name taken from the resource table rather than from the wrapped polyline.
        /// </summary>
        public override string EntityName
        {
            get { return Resources.WeldJoint; }
        }


        #region XProperties
        /// <summary>
        /// Each X-property keeps its raw value in a backing field and calls OnProperty() on every
        /// get and set. Its attribute pairs a code with a default: 1070 for the enum, 1040 for the
        /// doubles.
        /// </summary>
        private WeldJointType m_jointType;   
        [XProperty(1070, WeldJointType.AngularFactorySolidVisible)]
        public WeldJointType JointType
        {
            get { OnProperty(); return m_jointType; }
            set { OnProperty(); m_jointType = value; }
        }

        private double m_smallStripeHeight;
        [XProperty(1040, 2.0)]
        public double SmallStripeHeight
        {
            get { OnProperty(); return m_smallStripeHeight; }
            set { OnProperty(); m_smallStripeHeight = value; }
        }
        /// <summary>
        /// The Scaled* getters read the backing field directly without OnProperty() and multiply by
        /// _overallScale. At scale 1 the 2.0 default stays 2.0; at scale 10 it becomes 20.
        /// </summary>
        private double ScaledSmallStripeHeight
        {
            get { return m_smallStripeHeight * _overallScale; }
        }

        private double m_largeStripeHalfHeight;
        [XProperty(1040, 2.0)]
        public double LargeStripeHalfHeight
        {
            get { OnProperty(); return m_largeStripeHalfHeight; }
            set { OnProperty(); m_largeStripeHalfHeight = value; }
        }
        private double ScaledLargeStripeHalfHeight
        {
            get { return m_largeStripeHalfHeight * _overallScale; }
        }

        private double m_stripeStep;
        [XProperty(1040, 2.0)]
        public double StripeStep
        {
            get { OnProperty(); return m_stripeStep; }
            set { OnProperty(); m_stripeStep = value; }
        }
        private double ScaledStripeStep
        {
            get { return m_stripeStep * _overallScale; }
        }

        private double m_angularSeriesLength;
        [XProperty(1040, 5.0)]
        public double AngularSeriesLength
        {
            get { OnProperty(); return m_angularSeriesLength; }
            set { OnProperty(); m_angularSeriesLength = value; }
        }

        private double m_buttSeriesLength;
        [XProperty(1040, 9.0)]
        public double ButtSeriesLength
        {
            get { OnProperty(); return m_buttSeriesLength; }
            set { OnProperty(); m_buttSeriesLength = value; }
        }

        private double m_seriesLength;
        [XProperty(1040, 4.0)]
        public double SeriesLength
        {
            get { OnProperty(); return m_seriesLength; }
            set { OnProperty(); m_seriesLength = value; }
        }
        private double ScaledAngularSeriesLength
        {
            get { return m_angularSeriesLength * _overallScale; }
        }
        private double ScaledButtSeriesLength
        {
            get { return m_buttSeriesLength * _overallScale; }
        }
        private double ScaledSeriesLength
        {
            get { return m_seriesLength * _overallScale; }
        }

        private double m_spaceLength;
        [XProperty(1040, 3.0)]
        public double SpaceLength
        {
            get { OnProperty(); return m_spaceLength; }
            set { OnProperty(); m_spaceLength = value; }
        }
        private double ScaledSpaceLength
        {
            get { return m_spaceLength * _overallScale; }
        }

        private double m_seriesInterval;
        [XProperty(1040, 3.0)]
        public double SeriesInterval
        {
            get { OnProperty(); return m_seriesInterval; }
            set { OnProperty(); m_seriesInterval = value; }
        }
        private double ScaledSeriesInterval
        {
            get { return m_seriesInterval * _overallScale; }
        }

        private double m_largeCrossHalfHeight;
        [XProperty(1040, 2.0)]
        public double LargeCrossHalfHeight
        {
            get { OnProperty(); return m_largeCrossHalfHeight; }
            set { OnProperty(); m_largeCrossHalfHeight = value; }
        }
        private double ScaledLargeCrossHalfHeight
        {
            get { return m_largeCrossHalfHeight * _overallScale; }
        }

        private double m_largeCrossStep;
        [XProperty(1040, 4.5)]
        public double LargeCrossStep
        {
            get { OnProperty(); return m_largeCrossStep; }
            set { OnProperty(); m_largeCrossStep = value; }
        }
        private double ScaledLargeCrossStep
        {
            get { return m_largeCrossStep * _overallScale; }
        }

        private double m_smallCrossHeight;
        [XProperty(1040, 2.0)]
        public double SmallCrossHeight
        {
            get { OnProperty(); return m_smallCrossHeight; }
            set { OnProperty(); m_smallCrossHeight = value; }
        }
        private double ScaledSmallCrossHeight
        {
            get { return m_smallCrossHeight * _overallScale; }
        }

        private double m_smallCrossStep;
        [XProperty(1040, 2.5)]
        public double SmallCrossStep
        {
            get { OnProperty(); return m_smallCrossStep; }
            set { OnProperty(); m_smallCrossStep = value; }
        }
        private double ScaledSmallCrossStep
        {
            get { return m_smallCrossStep * _overallScale; }
        }

        #endregion XProperties

        /// <summary>
        /// Position, drag direction and segment index of one extra grip, built so MoveGripPointsAt
        /// can find the segment again.
        /// </summary>
        struct ExtraGripPoint
        {
            public Point3d Grip;
            public Vector3d Direction;
            public int SegmentIndex;

            public ExtraGripPoint(Point3d grip, Vector3d direction, int segmentIndex)
            {
                Grip = grip;
                Direction = direction;
                SegmentIndex = segmentIndex;
            }
        }

        /// <summary>
        /// Constant identifier returned for every instance of this wrapper class.
        /// </summary>
        public override Guid GetClassID()
        {
            return new Guid("9CB5491B-D4DC-42b5-A6E9-9228612CD12D");
        }

        /// <summary>
        /// Adds one directed grip per line or arc segment after the base grips. The grip's Id
        /// carries the segment index that MoveGripPointsAt later reads back.
        /// </summary>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            base.GetGripPoints(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
            List<ExtraGripPoint> gripPoints = GetExtraGripPoints();

            foreach (ExtraGripPoint gripPoint in gripPoints)
            {
                TelrarexDirectedGripData sgd = new TelrarexDirectedGripData { GripPoint = gripPoint.Grip, Id = gripPoint.SegmentIndex, Direction = gripPoint.Direction };
                grips.Add(sgd);
            }

            return;
        }

        /// <summary>
        /// Places each grip at the segment's arc-length midpoint, pushed out by the current symbol
        /// height toward the stripe side. Its Direction points back toward the polyline.
        /// </summary>
        private List<ExtraGripPoint> GetExtraGripPoints()
        {
            List<ExtraGripPoint> gripPoints = new List<ExtraGripPoint>();
            double height = GetHeight();
            Vector3d normal;
            Point3d point;

            // distFrom accumulates the lengths of line and arc segments so GetPointAtDist can
            // locate each midpoint. For example, line lengths 4 and 6 give midpoints at 2 and 7.
            int segments = PolylineHelper.GetSegmentsNumber(BaseEntity);
            double distFrom = 0;
            for (int i = 0; i < segments; i++)
            {
                SegmentType type = BaseEntity.GetSegmentType(i);

                if (type == SegmentType.Arc)
                {
                    CircularArc3d arc = BaseEntity.GetArcSegmentAt(i);
                    double dist1 = distFrom;
                    // The arc length is taken between the arc's own start and end angles, so
                    // distFrom matches the distance along the polyline at the arc's end.
                    distFrom += arc.GetLength(arc.StartAngle, arc.EndAngle, Tolerance.Global.EqualPoint);
                    double dist2 = distFrom;
                    point = BaseEntity.GetPointAtDist((dist1 + dist2) / 2);
                    Vector3d tg = arc.GetTangent(point).Direction;
                    normal = tg.CrossProduct(BaseEntity.Normal);
                    // The tangent crossed with the polyline normal is normalised and signed by
                    // -GetStripeDirection. For a line the sign is +GetStripeDirection, so arc and
                    // line grips use opposite sign conventions.
                    normal = normal / normal.Length * -GetStripeDirection(i);
                }
                else if (type == SegmentType.Line)
                {
                    LineSegment3d line = BaseEntity.GetLineSegmentAt(i);
                    
                    double dist1 = distFrom;
                    distFrom += line.Length;
                    double dist2 = distFrom;
                    point = BaseEntity.GetPointAtDist((dist1 + dist2) / 2);
                    // A line segment's Direction is used unnormalised here, unlike the arc branch.
                    normal = line.Direction.CrossProduct(BaseEntity.Normal) * GetStripeDirection(i);
                }
                else
                    continue;
                
                // With height 2 and unit normal n, the grip sits at midpoint + 2n and its
                // direction is -n.
                gripPoints.Add(new ExtraGripPoint(point + normal * height, -normal, i));
            }
            return gripPoints;
        }

        /// <summary>
        /// Extra grips never move geometry: dragging one only toggles its segment's stripe side.
        /// All other grips are gathered and forwarded to the base.
        /// </summary>
        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            // Collects the non-weld grips so the base handles only vertex grips and never sees the
            // segment-index grips.
            GripDataCollection extraGrips = new GripDataCollection();

            foreach (GripData gripData in grips)
            {
                if (gripData is TelrarexGripData)
                {
                    TelrarexGripData sGripData = gripData as TelrarexGripData;
                    // A zero offset can't cross anything, so the flip test is skipped while no
                    // drag has happened.
                    if (!offset.IsZeroLength())
                    {
                        SegmentType type = BaseEntity.GetSegmentType(sGripData.Id);
                        bool changeDirection = false;

                        if (type == SegmentType.Arc)
                        {
                            CircularArc3d arc = BaseEntity.GetArcSegmentAt(sGripData.Id);
                            // The test segment runs from the grip along the drag offset. It meets
                            // the polyline segment only when the grip is dragged across to the
                            // other side, which is when the side flips.
                            Point3d[] intersections = arc.IntersectWith(new LineSegment3d(sGripData.GripPoint, offset));
                            if (intersections != null && intersections.Length != 0)
                                changeDirection = true;
                        }
                        else if (type == SegmentType.Line)
                        {
                            LineSegment3d line = BaseEntity.GetLineSegmentAt(sGripData.Id);
                            Point3d[] intersections = line.IntersectWith(new LineSegment3d(sGripData.GripPoint, offset));
                            if (intersections != null && intersections.Length != 0)
                                changeDirection = true;
                        }

                        if (changeDirection)
                        {
                            ChangeStripeDirection(sGripData.Id);
                            // SaveXProp runs right after the toggle, once per flipped grip.
                            SaveXProp();
                        }
                    }
                }
                else
                {
                    extraGrips.Add(gripData);
                }
            }

            // The base call is skipped entirely when every selected grip was a weld grip.
            if (extraGrips.Count != 0)
            {
                base.MoveGripPointsAt(extraGrips, offset, bitFlags);
            }
        }

        /// <summary>
        /// Draws by exploding into temporary entities and drawing each one. All of them share
        /// selection marker 1, and each is disposed right after it is drawn.
        /// </summary>
        public override bool WorldDraw(WorldDraw wd)
        {
            using (DBObjectCollection entitySet = new DBObjectCollection())
            {
                wd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
                Explode(entitySet);
                foreach (Drawable drawable in entitySet)
                {
                    drawable.WorldDraw(wd);
                    drawable.Dispose();
                }
            }

            return true;
        }

        /// <summary>
        /// A transform with a negative determinant is a reflection. It reverses the handedness of
        /// the cross products that pick the stripe side, so every segment's side flag is toggled
        /// after the base transform.
        /// </summary>
        public override void TransformBy(Autodesk.AutoCAD.Geometry.Matrix3d transform)
        {
            base.TransformBy(transform);
            if (transform.GetDeterminant() < 0)
            {
                int numVert = BaseEntity.NumberOfVertices;
                // An open polyline has one segment fewer than its vertices; a closed one has one
                // segment per vertex.
                if (!BaseEntity.Closed)
                    numVert--;
                for (int i = 0; i < numVert; ++i)
                {
                    ChangeStripeDirection(i);
                }
            }
        }

        #region Helpers

        /// <summary>
        /// Picks the stripe or cross height for the weld family. The checks run in a fixed order
        /// and the first match wins; 0 is returned when none matches.
        /// </summary>
        private double GetHeight()
        {
            if (IsAngularFactory())
                return ScaledSmallStripeHeight;
            if(IsButtFactory())
                return ScaledLargeStripeHalfHeight;
            if (IsButtMounting())
                return ScaledLargeCrossHalfHeight;
            if (IsAngularMounting())
                return ScaledSmallCrossHeight;

            return 0;
        }

        /// <summary>
        /// Spacing between strokes or crosses along the polyline, or 0 when no family matches.
        /// DrawWeldSegment's inner loop stops on a zero step.
        /// </summary>
        private double GetStep()
        {
            if (IsFactory())
                return ScaledStripeStep;
            if (IsButtMounting())
                return ScaledLargeCrossStep;
            if (IsAngularMounting())
                return ScaledSmallCrossStep;

            return 0;
        }

        /// <summary>
        /// Gap after each series: SpaceLength for invisible joints, SeriesInterval for discrete
        /// ones, 0 for solid visible joints.
        /// </summary>
        private double GetSpaceLength()
        {
            if (IsInvisible())
                return ScaledSpaceLength;
            if(IsInvisible() || IsDiscrete())
                return ScaledSeriesInterval;

            return 0;
        }

        /// <summary>
        /// A series length applies only to invisible or discrete joints. A 0 result makes
        /// DrawWeldSegment treat the whole segment range as a single series.
        /// </summary>
        private double GetSeriesLength()
        {
            if (IsInvisible() || IsDiscrete())
            {
                if (IsFactory())
                    return ScaledSeriesLength;
                if(IsButt())
                    return ScaledButtSeriesLength;

                return ScaledAngularSeriesLength;
            }
            return 0;
        }

        /// <summary>
        /// Maps the segment's start width to a side sign: width 0 gives -1 and a positive width
        /// gives +1.
        /// </summary>
        private int GetStripeDirection(int index)
        {
            return 2 * Math.Sign(BaseEntity.GetStartWidthAt(index)) - 1;
        }

        /// <summary>
        /// Toggles the side flag by switching the start width between 0 and the global point
        /// tolerance. The tolerance is a width too small to show.
        /// </summary>
        private void ChangeStripeDirection(int index)
        {
            if (Math.Sign(BaseEntity.GetStartWidthAt(index)) == 0)
            {
                BaseEntity.SetStartWidthAt(index, Tolerance.Global.EqualPoint);
            }
            else
            {
                BaseEntity.SetStartWidthAt(index, 0);
            }
        }

        #endregion

        #region Explode drawing

        /// <summary>
        /// Nothing is produced for a polyline with no vertices. Invisible joints skip the full base
        /// polyline because DrawWeldSegment draws their dashed pieces itself.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            if (BaseEntity.NumberOfVertices == 0)
                return;

            if(!IsInvisible())
                AddBasePolylineToEntitySet(entitySet);
            DrawWeld(entitySet);

            // Every produced entity, including the base polyline copy, takes layer, colour and
            // other display properties from the wrapped polyline.
            foreach (DBObject dbObjent in entitySet)
            {
                (dbObjent as Entity).SetPropertiesFrom(BaseEntity);
            }
        }

        /// <summary>
        /// The copy is built by the helper from the wrapped polyline and handed to the caller's
        /// collection.
        /// </summary>
        private void AddBasePolylineToEntitySet(DBObjectCollection entitySet)
        {
            Polyline basePolyline = PolylineHelper.ConstructPolylineFromBasePolyline(BaseEntity);
            entitySet.Add(basePolyline);
        }

        /// <summary>
        /// The family height from GetHeight becomes the offset for the whole outline walk.
        /// </summary>
        private void DrawWeld(DBObjectCollection entitySet)
        {
            double offset = GetHeight();
            DrawOffsetForm(entitySet, BaseEntity, offset);
        }

        /// <summary>
        /// Fills one segment's distance range [startDist, endDist] with series of strokes or
        /// crosses, separated by gaps. For invisible joints it also adds the dashed pieces of the
        /// base line.
        /// </summary>
        private void DrawWeldSegment(DBObjectCollection entitySet, double startDist, double endDist, double offset, int segmentIndex)
        {
            // Offset now carries the segment's side sign, so a height of 2 on a -1 side becomes
            // -2.
            offset *= GetStripeDirection(segmentIndex);
            double step = GetStep();
            double spaceLength = GetSpaceLength();
            double seriesLength = GetSeriesLength();

            bool isButt = IsButt();
            // Butt welds span both sides of the polyline, so the full offset is doubled. The
            // drawing below then shifts by half of it to centre the symbol.
            if (isButt)
                offset *= 2;

            bool isVisible = true;

            // Solid joints have no series length, so one series covers the whole range.
            if (seriesLength == 0)
                seriesLength = endDist - startDist;

            // The stroke count that fits in one series is used only to centre the strokes. Series
            // length 11 with step 2 gives 5 strokes and startOffset 0.5, so the strokes sit at
            // 1.5, 3.5 … 9.5 from the series start.
            long numberOfSeries = (long)(seriesLength / step);
            double startOffset = (seriesLength - step * numberOfSeries) * 0.5;

            double pos = startDist;
            // Each pass covers one series clipped to endDist, then advances past the series and
            // its gap.
            while (pos < endDist)
            {
                double posEnd = pos + seriesLength;
                if (posEnd > endDist) posEnd = endDist;

                // Invisible joints draw the base line only under each series. The gaps between
                // series stay empty, which produces the dashed look.
                if (IsInvisible())
                {
                    Point3d pointStart = BaseEntity.GetPointAtDist(pos);
                    Point3d pointEnd = BaseEntity.GetPointAtDist(posEnd);
                    if (BaseEntity.GetSegmentType(segmentIndex) == SegmentType.Line)
                    {
                        entitySet.Add(new Line(pointStart, pointEnd));
                    }
                    else if (BaseEntity.GetSegmentType(segmentIndex) == SegmentType.Arc)
                    {
                        CircularArc3d arc = BaseEntity.GetArcSegmentAt(segmentIndex);
                        // The angles are measured in a plane through the polyline plane's origin
                        // with its normal. This matches the frame the new Arc uses for its start
                        // and end angles.
                        Plane polyPlane = BaseEntity.GetPlane();
                        CoordinateSystem3d coord = polyPlane.GetCoordinateSystem();
                        Plane plane = new Plane(coord.Origin, polyPlane.Normal);
                        Vector3d vStart = pointStart - arc.Center;
                        Vector3d vEnd = pointEnd - arc.Center;
                        double startAngle = vStart.AngleOnPlane(plane);
                        double endAngle = vEnd.AngleOnPlane(plane);
                        bool isClockwise = BaseEntity.GetArcSegment2dAt(segmentIndex).IsClockWise;
                        // An Arc always runs counter-clockwise from start to end angle, so a
                        // clockwise segment needs its two angles swapped.
                        if (isClockwise)
                        {
                            double temp = startAngle;
                            startAngle = endAngle;
                            endAngle = temp;
                        }
                        entitySet.Add(new Arc(arc.Center, BaseEntity.Normal, arc.Radius, startAngle, endAngle));
                    }
                }



                // isVisible starts true and changes only for discrete invisible joints. There,
                // series with strokes alternate with series drawn as base line only.
                if (isVisible)
                {
                    // The first stroke sits half a step in from the series start, plus the
                    // centring offset.
                    double startSeriesOffset = pos + step / 2 + startOffset;
                    // The step > 0 guard stops the loop when GetStep found no matching family.
                    while (step > 0 && startSeriesOffset < posEnd)
                    {
                        Point3d startSeries = BaseEntity.GetPointAtDist(startSeriesOffset);

                        if (IsFactory())
                        {
                            // The stroke is perpendicular to the curve at its position, taken from
                            // the first derivative crossed with the polyline normal and
                            // normalised.
                            Vector3d normalVector = -BaseEntity.GetFirstDerivative(startSeries).CrossProduct(BaseEntity.Normal);
                            normalVector /= normalVector.Length;
                            // For butt joints the stroke start moves half the doubled offset
                            // outward, so the stroke spans equally on both sides.
                            if (isButt)
                                startSeries = startSeries + normalVector * offset / 2;
                            Point3d endSeries = startSeries - normalVector * offset;
                            entitySet.Add(new Line(startSeries, endSeries));
                        }
                        else
                        {
                            // A cross is as wide along the curve as it is tall. It is centred on
                            // the step position, so it needs half its height of room on each side.
                            double absoffset = Math.Abs(offset);
                            // A cross that would overrun the series end stops the series. One that
                            // would start before the series start is skipped, and the loop moves
                            // on to the next step.
                            if (startSeriesOffset + absoffset * 0.5 > posEnd)
                                break;
                            if (startSeriesOffset - absoffset * 0.5 >= pos)
                            {
                                Point3d startPoint = BaseEntity.GetPointAtDist(startSeriesOffset - absoffset * 0.5);
                                Point3d endPoint = BaseEntity.GetPointAtDist(startSeriesOffset + absoffset * 0.5);
                                Point3d middlePoint = BaseEntity.GetPointAtDist(startSeriesOffset);
                                // The chord between the two end points gives the perpendicular. It
                                // is used instead of a tangent, so on arcs the cross follows the
                                // chord.
                                Vector3d vector = startPoint - endPoint;
                                Vector3d normalVector = vector.CrossProduct(BaseEntity.Normal);
                                normalVector /= normalVector.Length;
                                // Butt crosses are rebuilt around the midpoint, shifted outward by
                                // half the doubled offset, with the chord split evenly to either
                                // side.
                                if (isButt)
                                {
                                    startPoint = middlePoint + normalVector * offset / 2 - vector / 2;
                                    endPoint = middlePoint + normalVector * offset / 2 + vector / 2;
                                }
                                // The two diagonals join each near point to the opposite far
                                // point, making an X across a box that is chord-wide and
                                // offset-tall.
                                Point3d startSeriesEnd = startPoint - normalVector * offset;
                                Point3d endSeriesEnd = endPoint - normalVector * offset;
                                entitySet.Add(new Line(startPoint, endSeriesEnd));
                                entitySet.Add(new Line(endPoint, startSeriesEnd));
                            }
                        }


                        startSeriesOffset += step;
                    }
                }



                // pos moves on by one series and one gap, so series 4 with gap 3 starts series at
                // 0, 7, 14.
                pos += seriesLength + spaceLength;
                if (IsDiscrete() && IsInvisible())
                    isVisible = !isVisible;
            }
        }

        /// <summary>
        /// Walks the polyline segments with a sliding window of previous, current and next curves
        /// and their side signs. Each segment's drawable range is trimmed at the joints and handed
        /// to DrawWeldSegment.
        /// </summary>
        private void DrawOffsetForm(DBObjectCollection entitySet, Polyline baseEntity, double offset)
        {
            Curve2d prevCurve, curCurve, nextCurve;
            int prevStripeDir, curStripeDir, nextStripeDir;

            int numSegs = PolylineHelper.GetSegmentsNumber(baseEntity);
            // The helper returns the index of the first segment it accepts at or after 0, with
            // that curve. An index at or past the segment count means there is nothing to draw.
            int startSegment = PolylineHelper.GetSegment(baseEntity, 0, out nextCurve);

            if (startSegment >= numSegs)
                return;

            nextStripeDir = GetStripeDirection(startSegment);

            // For a closed polyline the last segment is the first segment's predecessor. For an
            // open one the first segment has no predecessor, shown as a null curve and side 0.
            int lastSegment = PolylineHelper.GetLastSegment(baseEntity, out curCurve);

            if (baseEntity.Closed)
            {
                curStripeDir = GetStripeDirection(lastSegment);
                if (BaseEntity.GetSegmentType(lastSegment) == SegmentType.Line)
                    curCurve = BaseEntity.GetLineSegment2dAt(lastSegment);
                else if (BaseEntity.GetSegmentType(lastSegment) == SegmentType.Arc)
                    curCurve = BaseEntity.GetArcSegment2dAt(lastSegment);
                else
                    curCurve = null;
            }
            else
            {
                curCurve = null;
                curStripeDir = 0;
            }

            // i is advanced inside the body, either by the helper's next accepted index or past
            // the last segment.
            for (int i = startSegment; i <= lastSegment; )
            {
                prevStripeDir = curStripeDir;
                curStripeDir = nextStripeDir;

                prevCurve = curCurve;
                curCurve = nextCurve;
                int segmentIndex = i;
                if (i == lastSegment)
                {
                    if (!baseEntity.Closed)
                    {
                        nextCurve = null;
                        nextStripeDir = 0;
                    }
                    else
                    {
                        // A closed polyline wraps around, so the last segment's next neighbour is
                        // the first segment.
                        PolylineHelper.GetSegment(baseEntity, startSegment, out nextCurve);
                        nextStripeDir = GetStripeDirection(startSegment);
                    }

                    ++i;
                }
                else
                {
                    i = PolylineHelper.GetSegment(baseEntity, i + 1, out nextCurve);
                    nextStripeDir = GetStripeDirection(i);
                }


                Point2d start, end;
                // The signed offset points away from the stripe side: a height of 2 on a +1 side
                // gives -2.
                GetEndPoints(prevCurve, curCurve, nextCurve, prevStripeDir, curStripeDir, nextStripeDir, Math.Abs(offset) * -curStripeDir, out start, out end);

                
                // The corrected points may lie off the curve, so they are projected back onto it
                // before being turned into parameters.
                Point2d startPoint = curCurve.GetClosestPointTo(start).Point;
                Point2d endPoint = curCurve.GetClosestPointTo(end).Point;

                double startLength = PolylineHelper.GetLengthOfSegments(baseEntity, segmentIndex);
                double startParam = curCurve.GetParameterOf(startPoint);
                double endParam = curCurve.GetParameterOf(endPoint);

                // Distances along the whole polyline are the length of all earlier segments plus
                // the curve length from parameter 0 up to the projected point.
                double distStart = startLength + curCurve.GetLength(0, startParam);
                double distEnd = startLength + curCurve.GetLength(0, endParam);

                DrawWeldSegment(entitySet, distStart, distEnd, offset, segmentIndex);
            }
        }

        /// <summary>
        /// Starts from the curve's own end points and moves them to where the offset bands of
        /// neighbouring segments meet.
        /// </summary>
        private void GetEndPoints(Curve2d prevCurve, Curve2d curCurve, Curve2d nextCurve, int prevDir, int curDir, int nextDir, double offset, out Point2d start, out Point2d end)
        {
            start = curCurve.StartPoint;
            end = curCurve.EndPoint;

            // Butt joints lie on both sides, so both sides are corrected in turn. The first pass
            // offsets to one side with all directions set to 1.
            if (IsButt())
            {
                CorrectEndPoints(prevCurve, curCurve, nextCurve, 1, 1, 1, -Math.Abs(offset), ref start, ref end, false, false);
                Point2d startPoint = curCurve.GetClosestPointTo(start).Point;
                Point2d endPoint = curCurve.GetClosestPointTo(end).Point;
                bool startCorrected = false;
                bool endCorrected = false;
                // An end point whose projection differs from the curve end was moved by the first
                // pass. It is then locked so the second pass, for the other side, can't move it
                // again.
                if (!startPoint.Equals(curCurve.StartPoint))
                    startCorrected = true;
                if (!endPoint.Equals(curCurve.EndPoint))
                    endCorrected = true;
                CorrectEndPoints(prevCurve, curCurve, nextCurve, -1, -1, -1, Math.Abs(offset), ref start, ref end, startCorrected, endCorrected);
            }
            else
            {
                // Other joints need one pass on their own side, using the real side signs.
                CorrectEndPoints(prevCurve, curCurve, nextCurve, prevDir, curDir, nextDir, offset, ref start, ref end, false, false);
            }
        }

        /// <summary>
        /// Corrects start and end independently. At each joint it intersects the current segment's
        /// offset with the neighbour's offset, and leaves the point as is when no intersection is
        /// found.
        /// </summary>
        private static void CorrectEndPoints(Curve2d prevCurve, Curve2d curCurve, Curve2d nextCurve, int prevDir, int curDir, int nextDir, double offset, ref Point2d start, ref Point2d end, bool startCorrected, bool endCorrected)
        {
            // ortoldir is the side-signed normal used at the start joint and ortodir the one used
            // at the end joint.
            Vector2d ortoldir = -PolylineHelper.GetSegmentsOrthoVector(curCurve, true) * curDir;
            Vector2d ortodir = -PolylineHelper.GetSegmentsOrthoVector(curCurve, false) * curDir;
            
            // The cw values are 1 for a clockwise arc, -1 for a counter-clockwise arc and 0 for a
            // line or a missing neighbour. They tell the offset helper which way to change an
            // arc's radius.
            int cw1 = 0, cw2 = 0, cw3 = 0;
            if (prevCurve is CircularArc2d)
                cw1 = (prevCurve as CircularArc2d).IsClockWise ? 1 : -1;
            if (curCurve is CircularArc2d)
                cw2 = (curCurve as CircularArc2d).IsClockWise ? 1 : -1;
            if (nextCurve is CircularArc2d)
                cw3 = (nextCurve as CircularArc2d).IsClockWise ? 1 : -1;

            // Starting point
            if (!startCorrected && prevCurve != null)
            {
                // Current segment lie on the same side of stripe
                if (prevDir == curDir)
                {
                    // When both segments carry the stripe on the same side, their offset curves
                    // meet at the joint vertex that becomes the new start.
                    BulgeVertex edge = PolylineHelper.GetOffsetSegment(prevCurve, curCurve, Point2d.Origin, offset, cw1, cw2);
                    if (edge != null)
                    {
                        start = edge.Vertex;
                    }
                }
                else
                {
                    // Intersect current segment with opposit side of stripe
                    Vector2d neighbourOrthoDir = -PolylineHelper.GetSegmentsOrthoVector(prevCurve, false) * prevDir;
                    double similarity = ortoldir.DotProduct(neighbourOrthoDir);
                    double curdir = (neighbourOrthoDir.X * ortoldir.Y - neighbourOrthoDir.Y * ortoldir.X) * curDir;
                    // On opposite sides the start moves only if both normals point within 90° of
                    // each other and their 2D cross product, signed by the current side, is
                    // positive. Otherwise the start stays at the curve's start point.
                    if (similarity > 0 && curdir > 0)
                    {
                        // The neighbour is offset to the other side first, so its band is
                        // intersected with the current segment's band.
                        Curve2d offsetNeighbour = GetOffsetCurve(prevCurve, -offset, cw1);
                        BulgeVertex edge = PolylineHelper.GetOffsetSegment(offsetNeighbour, curCurve, Point2d.Origin, offset, cw1, cw2);
                        if (edge != null)
                        {
                            start = edge.Vertex;
                        }
                    }
                }
            }
                       
            //Ending point
            if (!endCorrected && nextCurve != null)
            {
                // Current segment lie on the same side of stripe
                if (nextDir == curDir)
                {
                    // Same-side case at the end joint. A found vertex finishes the method early
                    // because nothing else is left to correct.
                    BulgeVertex edge = PolylineHelper.GetOffsetSegment(curCurve, nextCurve, Point2d.Origin, offset, cw2, cw3);
                    if (edge != null)
                    {
                        end = edge.Vertex;
                        return;
                    }
                }
                else
                {
                    // Intersect current segment with opposit side of stripe
                    Vector2d neighbourOrthoDir = -PolylineHelper.GetSegmentsOrthoVector(nextCurve, true) * nextDir;
                    double similarity = ortodir.DotProduct(neighbourOrthoDir);
                    double curdir = (ortodir.X * neighbourOrthoDir.Y - ortodir.Y * neighbourOrthoDir.X) * curDir;
                    // Opposite-side end correction uses the same normal and turn-sign test as the
                    // start, with the cross product order reversed to match the joint's
                    // orientation.
                    if (similarity > 0 && curdir > 0)
                    {
                        Curve2d offsetNeighbour = GetOffsetCurve(nextCurve, -offset, cw3);
                        BulgeVertex edge = PolylineHelper.GetOffsetSegment(curCurve, offsetNeighbour, Point2d.Origin, offset, cw2, cw3);
                        if (edge != null)
                        {
                            end = edge.Vertex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a helper curve parallel to a neighbour for intersection.
        /// </summary>
        private static Curve2d GetOffsetCurve(Curve2d curve, double offset, int clockwise)
        {
            if (curve is LineSegment2d)
            {
                LineSegment2d line = curve as LineSegment2d;
                // The line branch keeps the original Direction and shifts the start along the
                // perpendicular by offset.
                Vector2d normal = line.Direction.GetPerpendicularVector();
                Point2d start = line.StartPoint + normal * offset;
                Point2d end = start + line.Direction;
                return new LineSegment2d(start, end);
            }
            if (curve is CircularArc2d)
            {
                CircularArc2d arc = curve as CircularArc2d;
                // An arc's radius changes by offset toward or away from the centre, depending on
                // its winding. Radius 10 and offset -2 gives 8 when clockwise and 12 when
                // counter-clockwise.
                double radius = Math.Abs(arc.Radius + offset * clockwise);
                CircularArc2d c2d = new CircularArc2d(arc.Center, radius, arc.StartAngle, arc.EndAngle, arc.ReferenceVector, true);
                // Widening the arc to a full circle lets an intersection be found anywhere on the
                // circle, not only within the original sweep.
                c2d.SetAngles(0, 2 * Math.PI);
                return c2d;
            }
            // Any other curve type yields a default Line2d.
            return new Line2d();
        }

        #endregion

        #region Joint Type

        /// <summary>
        /// True when JointType shares no bits with AngularMountingSolidVisible, so GetStep treats
        /// the joint as striped.
        /// </summary>
        public bool IsFactory()
        {
            return !((JointType & WeldJointType.AngularMountingSolidVisible) != 0);
        }

        /// <summary>
        /// True when JointType shares any bit with ButtFactorySolidVisible. This selects the
        /// doubled, centred drawing.
        /// </summary>
        public bool IsButt()
        {
            return !((JointType & WeldJointType.ButtFactorySolidVisible) == 0);
        }

        /// <summary>
        /// True when any bit of AngularFactorySolidInvisible is set in JointType.
        /// </summary>
        public bool IsInvisible()
        {
            return !((JointType & WeldJointType.AngularFactorySolidInvisible) == 0);
        }

        /// <summary>
        /// True when any bit of AngularFactoryDiscreteVisible is set in JointType.
        /// </summary>
        public bool IsDiscrete()
        {
            return !((JointType & WeldJointType.AngularFactoryDiscreteVisible) == 0);
        }

        /// <summary>
        /// True when no bit of ButtMountingSolidVisible is set. The next three checks also use that
        /// value as their mask.
        /// </summary>
        private bool IsAngularFactory()
        {
            return (JointType & WeldJointType.ButtMountingSolidVisible) == 0;
        }

        /// <summary>
        /// The XOR clears every bit where JointType matches ButtFactorySolidVisible. The check
        /// passes when the two agree on all masked bits.
        /// </summary>
        private bool IsButtFactory()
        {
            return ((JointType ^ WeldJointType.ButtFactorySolidVisible) & WeldJointType.ButtMountingSolidVisible) == 0;
        }

        /// <summary>
        /// The same masked comparison as above, against ButtMountingSolidVisible itself.
        /// </summary>
        private bool IsButtMounting()
        {
            return ((JointType ^ WeldJointType.ButtMountingSolidVisible) & WeldJointType.ButtMountingSolidVisible) == 0;
        }

        /// <summary>
        /// The same masked comparison, against AngularMountingSolidVisible.
        /// </summary>
        private bool IsAngularMounting()
        {
            return ((JointType ^ WeldJointType.AngularMountingSolidVisible) & WeldJointType.ButtMountingSolidVisible) == 0;
        }
        #endregion

    }
}
