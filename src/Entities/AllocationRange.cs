/*
 * Draws an allocation range marker from a polyline whose first vertex is the insertion point and
 * whose second vertex only gives the direction. The marker is a circle at the insertion point,
 * plus a bar and an arrow out to each of two boundary distances measured along that direction. The
 * boundaries are stored as extended properties, moved by grips and scaled by transforms. Circle
 * radius, bar length and arrowhead size come from an AllocationRangeStyle multiplied by the
 * overall scale. Drawing and exploding share ExplodeCircleAndBars and the two arrow builders, so
 * the displayed graphics match the exploded entities. All positions are multiplied by the polyline
 * length, which the InsertionPoint setter and TransformBy keep at one unit.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Telrarex.Styles;
using Autodesk.AutoCAD.Colors;

namespace Telrarex.Entities
{
        public class AllocationRange : ExactWrapper<Polyline>, IAllocationRange, IMoniker
        {
                #region Initialization
                public AllocationRange(Entity acadEnt) : base(acadEnt) { }
                public AllocationRange(Entity acadEnt, Autodesk.AutoCAD.Runtime.Overrule overrule) : base(acadEnt, overrule) { }
                #endregion

                public override string EntityName
                {
                        get { return Properties.Resources.AllocationRange; }
                }

                public Point3d InsertionPoint
                {
                        get { return this.BaseEntity.StartPoint; }
                        set
                        {
                                // Vertex 0 moves to the new point and vertex 1 goes one unit
                                // further along the current direction, so the direction is kept
                                // and the polyline length becomes 1. The direction is read before
                                // either vertex moves; read afterwards, it would come from
                                // half-updated vertices.
                                Plane plane = this.BaseEntity.GetPlane();
                                Vector3d direction = this.BaseDirection;
                                this.BaseEntity.SetPointAt(0, PolylineHelper.Convert3dPoint(plane, value));
                                this.BaseEntity.SetPointAt(1, PolylineHelper.Convert3dPoint(plane, value + direction));
                        }
                }
                public Vector3d BaseDirection
                {
                        // Normalized so that a boundary value times this vector gives a point that
                        // distance away from the insertion point.
                        get { return this.BaseEntity.StartPoint.GetVectorTo(this.BaseEntity.EndPoint).GetNormal(); }
                        // Assigning a direction always throws; the direction changes only when the
                        // polyline's vertices move.
                        set { throw new Autodesk.AutoCAD.Runtime.Exception((Autodesk.AutoCAD.Runtime.ErrorStatus)340, "This method is not implemented yet"); }
                }

                private double _firstBoundary;
                /// <summary>
                /// Distance of the first bar from the insertion point along the direction; a
                /// negative value puts it on the opposite side. It is stored as extended data with
                /// group code 1040 (a real) and defaults to 1.0, and OnProperty runs on both get
                /// and set.
                /// </summary>
                [XPropertyAttribute((short)1040, 1.0)]
                public double FirstBoundary
                {
                        get
                        {
                                OnProperty();
                                return _firstBoundary;
                        }
                        set
                        {
                                OnProperty();
                                _firstBoundary = value;
                        }
                }
                private double ScaledFirstBoundary
                {
                        get { return _firstBoundary * _overallScale; }
                }


                private double _secondBoundary;
                /// <summary>
                /// Same storage and sign rule as FirstBoundary; a value within the point tolerance
                /// of zero suppresses the second bar in ExplodeCircleAndBars.
                /// </summary>
                [XPropertyAttribute((short)1040, 1.0)]
                public double SecondBoundary
                {
                        get
                        {
                                OnProperty();
                                return _secondBoundary;
                        }
                        set
                        {
                                OnProperty();
                                _secondBoundary = value;
                        }
                }
                private double ScaledSecondBoundary
                {
                        get { return _secondBoundary * _overallScale; }
                }

                private double ScaledArrowheadSize
                {
                        get
                        {
                                // Without an AllocationRangeStyle this size and the bar and circle
                                // sizes below all fall back to 0, so those parts collapse to
                                // nothing.
                                AllocationRangeStyle style = this.Style as AllocationRangeStyle;
                                if (style != null)
                                        return style.ArrowheadSize * _overallScale;
                                return 0;
                        }
                }

                private double ScaledBarLength
                {
                        get
                        {
                                AllocationRangeStyle style = this.Style as AllocationRangeStyle;
                                if (style != null)
                                        return style.BarLength * _overallScale;
                                return 0;
                        }
                }

                private double ScaledCircleRadius
                {
                        get
                        {
                                AllocationRangeStyle style = this.Style as AllocationRangeStyle;
                                if (style != null)
                                        return style.CircleRadius * _overallScale;
                                return 0;
                        }
                }

                public override Guid GetClassID()
                {
                        return new Guid("40B53B9C-787E-4183-9367-54D10C16F273");
                }

                /// <summary>
                /// Three grips whose Ids MoveGripPointsAt relies on: 0 at the insertion point, 1 at
                /// the first boundary point and 2 at the second.
                /// </summary>
                public override void  GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
                {
                        TelrarexGripData grip = new TelrarexGripData();
                        grip.GripPoint = this.InsertionPoint;
                        grip.Id = 0;
                        grips.Add(grip);

                        grip = new TelrarexGripData();
                        grip.GripPoint = this.InsertionPoint + this.BaseDirection * this.FirstBoundary;
                        grip.Id = 1;
                        grips.Add(grip);

                        grip = new TelrarexGripData();
                        grip.GripPoint = this.InsertionPoint + this.BaseDirection * this.SecondBoundary;
                        grip.Id = 2;
                        grips.Add(grip);
                }

                public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
                {
                        // Boundary grips keep only the part of the drag along the direction. With
                        // direction (1,0,0) and offset (2,3,0) the boundary grows by 2 and the
                        // sideways 3 is dropped. The insertion grip moves the start, and through
                        // the InsertionPoint setter the direction vertex follows it.
                        foreach (TelrarexGripData grip in grips)
                                switch (grip.Id)
                                {
                                        case 0:
                                                this.InsertionPoint += offset;
                                                break;
                                        case 1:
                                                this.FirstBoundary += this.BaseDirection.DotProduct(offset);
                                                break;
                                        case 2:
                                                this.SecondBoundary += this.BaseDirection.DotProduct(offset);
                                                break;
                                }
                        // Writes the changed boundaries back to the extended properties once every
                        // grip has been applied.
                        this.SaveXProp();
                }

                public override void Explode(DBObjectCollection entitySet)
                {
                        // Produces the same pieces WorldDraw shows except the background mask:
                        // circle, one or two bars, then the two arrows.
                        this.ExplodeCircleAndBars(entitySet);

                        ArrowHelper arrowHelper = this.GetFirstArrowHelper();
                        arrowHelper.Explode(entitySet);

                        arrowHelper = this.GetSecondArrowHelper();
                        arrowHelper.Explode(entitySet);
                }

                /// <summary>
                /// AllocationRange Worlddraw
                /// </summary>
                public override bool WorldDraw(WorldDraw wd)
                {
                        // A disk in the background color masks whatever lies under the circle; it
                        // is skipped while dragging and when graphics are captured for proxy
                        // display.
                        if (!wd.IsDragging && wd.RegenType != RegenType.SaveWorldDrawForProxy)
                        {
                                // Drawing the hatch can change the traits color, so the current
                                // color is saved and put back before the bars and arrows are
                                // drawn.
                                EntityColor oldColor = wd.SubEntityTraits.TrueColor;

                                Hatch hatch = new Hatch();
                                hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                                EntityColor bgColor = BackgroundHelper.GetBgColor(wd);
                                hatch.Color = Autodesk.AutoCAD.Colors.Color.FromRgb(bgColor.Red, bgColor.Green, bgColor.Blue);

                                Plane plane = this.BaseEntity.GetPlane();
                                Vector3d perp = new Vector3d(plane, Vector2d.YAxis);
                                // Three vertices with bulge 1.0 form two half-circle arcs, top to
                                // bottom and back to top, which together make a full circle of
                                // radius ScaledCircleRadius. Points are built in plane coordinates
                                // and the finished hatch is moved into world space by
                                // PlaneToWorld.
                                HatchLoop hloop = new HatchLoop(HatchLoopTypes.Polyline);
                                hloop.Polyline.Add(new BulgeVertex((this.InsertionPoint + perp * this.ScaledCircleRadius).Convert2d(plane), 1.0));
                                hloop.Polyline.Add(new BulgeVertex((this.InsertionPoint - perp * this.ScaledCircleRadius).Convert2d(plane), 1.0));
                                hloop.Polyline.Add(new BulgeVertex((this.InsertionPoint + perp * this.ScaledCircleRadius).Convert2d(plane), 1.0));
                                hatch.AppendLoop(hloop);
                                hatch.TransformBy(Matrix3d.PlaneToWorld(plane));
                                hatch.WorldDraw(wd);
                                // The hatch is never added to a database, so it is disposed as
                                // soon as it is drawn.
                                hatch.Dispose();

                                wd.SubEntityTraits.TrueColor = oldColor;
                        }

                        // Temporary entities from the shared explode routine are drawn and
                        // disposed one by one, which keeps drawn and exploded geometry identical.
                        DBObjectCollection entities = new DBObjectCollection();
                        this.ExplodeCircleAndBars(entities);
                        foreach(DBObject e in entities)
                        {
                                e.WorldDraw(wd);
                                e.Dispose();
                        }

                        ArrowHelper arrowHelper = this.GetFirstArrowHelper();
                        arrowHelper.CommonDraw(wd);

                        arrowHelper = this.GetSecondArrowHelper();
                        arrowHelper.CommonDraw(wd);

                        return true;
                }

                /// <summary>
                /// Arrow from the circle edge to the first boundary point, with Math.Sign picking
                /// the edge on the boundary's side. With radius 0.5, boundary -3 and length 1, the
                /// tail is at -0.5 and the head at -3 along the direction. A zero boundary puts
                /// both tail and head at the insertion point. Size and positions are all multiplied
                /// by the polyline length paramLen.
                /// </summary>
                private ArrowHelper GetFirstArrowHelper()
                {
                        double paramLen = this.BaseEntity.EndPoint.DistanceTo(this.BaseEntity.StartPoint);
                        return new ArrowHelper()
                        {
                                Owner = this.BaseEntity,
                                ArrowType = ArrowHeadType.Arrow,
                                Plane = this.BaseEntity.GetPlane(),
                                ArrowSize = this.ScaledArrowheadSize * paramLen,
                                HideWhenClipped = true,
                                HeadPoint = this.InsertionPoint + this.BaseDirection * this.FirstBoundary * paramLen,
                                TailPoint = this.InsertionPoint + this.BaseDirection * Math.Sign(this.FirstBoundary) * this.ScaledCircleRadius * paramLen
                        };
                }

                /// <summary>
                /// Same construction as GetFirstArrowHelper, applied to the second boundary.
                /// </summary>
                private ArrowHelper GetSecondArrowHelper()
                {
                        double paramLen = this.BaseEntity.EndPoint.DistanceTo(this.BaseEntity.StartPoint);
                        return new ArrowHelper()
                        {
                                Owner = this.BaseEntity,
                                ArrowType = ArrowHeadType.Arrow,
                                Plane = this.BaseEntity.GetPlane(),
                                ArrowSize = this.ScaledArrowheadSize * paramLen,
                                HideWhenClipped = true,
                                HeadPoint = this.InsertionPoint + this.BaseDirection * this.SecondBoundary * paramLen,
                                TailPoint = this.InsertionPoint + this.BaseDirection * Math.Sign(this.SecondBoundary) * this.ScaledCircleRadius * paramLen
                        };
                }

                private void ExplodeCircleAndBars(DBObjectCollection entitySet)
                {
                        double paramLen = this.BaseEntity.EndPoint.DistanceTo(this.BaseEntity.StartPoint);
                        Circle circle = new Circle(this.InsertionPoint, this.BaseEntity.Normal, this.ScaledCircleRadius * paramLen);
                        // Each piece copies layer, color and the other common entity properties
                        // from the polyline.
                        circle.SetPropertiesFrom(this.BaseEntity);

                        entitySet.Add(circle);

                        // barSemi is half a bar, perpendicular to the direction within the
                        // polyline's plane (direction crossed with the normal), so each bar is
                        // centered on its boundary point. For example, length 1 and bar length 2
                        // give a barSemi of length 1, and a bar from +1 to -1 across the boundary.
                        Vector3d barSemi = this.BaseDirection.CrossProduct(this.BaseEntity.Normal) * paramLen * this.ScaledBarLength / 2;

                        Point3d firstBoundaryPt = this.InsertionPoint + this.BaseDirection * this.FirstBoundary * paramLen;
                        Line firstBoundary = new Line(firstBoundaryPt + barSemi, firstBoundaryPt - barSemi);
                        firstBoundary.SetPropertiesFrom(this.BaseEntity);
                        entitySet.Add(firstBoundary);

                        // The second bar is added only when SecondBoundary is farther than the
                        // point tolerance from zero, so a zero value leaves no bar across the
                        // insertion point.
                        if (Math.Abs(this.SecondBoundary) > Tolerance.Global.EqualPoint)
                        {
                                Point3d secondBoundaryPt = this.InsertionPoint + this.BaseDirection * this.SecondBoundary * paramLen;
                                Line secondBoundary = new Line(secondBoundaryPt + barSemi, secondBoundaryPt - barSemi);
                                secondBoundary.SetPropertiesFrom(this.BaseEntity);
                                entitySet.Add(secondBoundary);
                        }
                }

                /// <summary>
                /// Boundaries scale with the transform, so scaling by 2 turns a boundary of 3 into
                /// 6. The base transform also stretches the polyline to length 2, so vertex 1 is
                /// then put back one unit from the start along the new direction. Otherwise
                /// paramLen would be 2 and the drawn boundary would land at 12.
                /// </summary>
                public override void TransformBy(Matrix3d transform)
                {
                        base.TransformBy(transform);
                        this.FirstBoundary *= transform.GetScale();
                        this.SecondBoundary *= transform.GetScale();

                        // Avoid BadTransformation
                        this.BaseEntity.SetPointAt(1, PolylineHelper.Convert3dPoint(this.BaseEntity.GetPlane(), this.BaseEntity.StartPoint + this.BaseDirection));
                        // Persists the scaled boundaries.
                        this.SaveXProp();
                }

                /// <summary>
                /// Adds no checks beyond the base validation.
                /// </summary>
                public override bool Validate()
                {
                        if (!base.Validate())
                                return false;

                        return true;
                }

        }
}
