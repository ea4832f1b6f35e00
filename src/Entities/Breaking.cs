/*
 * Turns a wipeout into a break symbol: a parallelogram whose first three clip-boundary corners
 * define the break, drawn as zig-zag, wavy or cylindrical break lines over a solid fill in the
 * background colour. For Inner masking the parallelogram interior is filled and break lines run
 * along one or both of its long edges. For Outer masking four fills form a frame between the
 * parallelogram and an outer rectangle anchored at OutPoint, and all four edges get linear break
 * lines. WorldDraw paints the fills and then draws the polylines that Explode builds. The grip
 * methods and TransformBy edit the clip boundary and OutPoint, then write the boundary back and
 * save the extended properties.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;
using Telrarex.GripPoints;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Telrarex.Helpers;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace Telrarex.Entities
{
    /// <summary>
    /// Wraps a Wipeout whose clip boundary holds the corners in model space after
    /// PixelToModelTransform; OutPoint, MaskingType, Type and Lines are kept as extended properties
    /// beside it.
    /// </summary>
    public class Breaking : ExactWrapper<Wipeout>, IBreaking, IMoniker
    {
        /// <summary>
        /// Starts as white but is overwritten on every WorldDraw with the current background
        /// colour, so the solid hatches take on the colour behind the drawing.
        /// </summary>
        Color _backgroundColor = Color.FromRgb(255, 255, 255);


        /// <summary>
        /// Both constructors only pass their arguments to the wrapper base.
        /// </summary>
        public Breaking(Entity acadEnt)
            : base(acadEnt)
        {
        }
        public Breaking(Entity acadEnt, Overrule overrule)
            : base(acadEnt, overrule)
        {
        }

        #region Properties
        /// <summary>
        /// Outer masking always reports Breaking; Inner masking reports Gap only when both break
        /// lines are drawn, and Breaking when only one is.
        /// </summary>
        public override string EntityName
        {
            get
            {
                if (MaskingType == BreakingMaskingType.Outer)
                {
                    return Telrarex.Properties.Resources.Breaking;
                }

                if (Lines == BreakingLines.Both)
                {
                    return Telrarex.Properties.Resources.Gap;
                }

                return Telrarex.Properties.Resources.Breaking;
            }
        }

        #region Out point
        /// <summary>
        /// Corner of the Outer frame that lies beyond FirstPoint; the other three frame corners are
        /// mirrored from it in GetOutPoints.
        /// </summary>
        Point3d _outPoint;

        /// <summary>
        /// Group code 1010 is the extended-data 3D point code; every getter and setter in this
        /// region goes through OnProperty before it touches the field.
        /// </summary>
        [XProperty(1010)]
        public Point3d OutPoint
        {
            get
            {
                OnProperty();
                return this._outPoint;
            }
            set
            {
                OnProperty();
                this._outPoint = value;
            }
        }

        #endregion

        #region masking type
        BreakingMaskingType _maskingType;

        /// <summary>
        /// Group code 1070 is the 16-bit integer extended-data code, so the enum is kept as a small
        /// integer.
        /// </summary>
        [XProperty(1070, BreakingMaskingType.Inner)]
        public BreakingMaskingType MaskingType
        {
            get
            {
                OnProperty();
                return _maskingType;
            }
            set
            {
                OnProperty();
                _maskingType = value;
            }
        }
        #endregion

        /// <summary>
        /// Plane through the wipeout's orientation origin, normal to its Z axis; Explode and
        /// WorldDraw build their 2D geometry in this plane and map it back with PlaneToWorld.
        /// </summary>
        Plane GetBreakingPlane()
        {

            Plane Pla;
            CoordinateSystem3d coordsys = BaseEntity.Orientation;
            Pla = new Plane(coordsys.Origin, BaseEntity.Orientation.Zaxis.GetNormal());
            return Pla;

        }


        /// <summary>
        /// Clip boundary index 0 is taken in pixel space, lifted to z = 0 and mapped into model
        /// space; SecondPoint and Skew do the same for indices 1 and 2.
        /// </summary>
        public Point3d FirstPoint
        {
            get
            {
                return BaseEntity.PixelToModelTransform * To3dPoint(BaseEntity.GetClipBoundary()[0]);
            }
            set
            {
            }
        }

        public Point3d SecondPoint
        {
            get
            {
                return BaseEntity.PixelToModelTransform * To3dPoint(BaseEntity.GetClipBoundary()[1]);
            }
            set
            {

            }
        }

        /// <summary>
        /// Third corner, next to SecondPoint; together with FirstPoint and SecondPoint it fixes the
        /// parallelogram, whose fourth corner is always derived from these three.
        /// </summary>
        public Point3d Skew
        {
            get
            {
                return BaseEntity.PixelToModelTransform *To3dPoint(BaseEntity.GetClipBoundary()[2]);
            }
            set
            {
            }
        }

        #region Type
        BreakingType _breakingType;


        /// <summary>
        /// Selects the break-line shape (Linear, Curvilinear or Cylindrical) that GetBreakLine uses
        /// for Inner masking; Outer masking ignores it and always draws Linear lines.
        /// </summary>
        [XProperty(1070, BreakingType.Linear)]
        public BreakingType Type
        {
            get
            {
                OnProperty();
                return _breakingType;
            }
            set
            {
                OnProperty();
                _breakingType = value;
            }
        }
        #endregion

        #region Lines
        BreakingLines _breakingLines;

        /// <summary>
        /// Chooses which long edges of an Inner break get a break line: First is the edge from
        /// FirstPoint to SecondPoint, and Second is the opposite edge starting at Skew.
        /// </summary>
        [XProperty(1070, BreakingLines.Both)]
        public BreakingLines Lines
        {
            get
            {
                OnProperty();
                return _breakingLines;
            }
            set
            {
                OnProperty();
                _breakingLines = value;
            }
        }
        #endregion


        #endregion


        public override Guid GetClassID()
        {
            // Fixed class identifier returned for every instance of this entity.
            return new Guid("6070F286-2CA9-490f-96A5-12C3F7F04A98");
        }

        public override bool Validate()
        {
            // No checks are added beyond the base validation.
            if (!base.Validate())
            {
                return false;
            }


            return true;
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            bool left;
            Point3d sp = this.SecondPoint;
            // Twice the signed area of the triangle FirstPoint, SecondPoint, Skew in world X and
            // Y; positive means counter-clockwise. For example (0,0), (10,0), (10,5) gives 10*5 =
            // 50 > 0, so left is true and GetBreakLine keeps its start point.
            left = (sp.X * Skew.Y + this.FirstPoint.X * sp.Y + this.FirstPoint.Y * Skew.X - (this.FirstPoint.Y * sp.X + sp.Y * Skew.X + this.FirstPoint.X * Skew.Y)) > 0;
            IBreakingStyle style;
            style = this.Style as IBreakingStyle;

            double scale;
            scale = this.OverallScale;

            Plane breakPlane;
            breakPlane = GetBreakingPlane();

            Point2d p1, p2, p3, p4;
            Point3d sourcePoint;
            sourcePoint = this.FirstPoint;
            p1 = sourcePoint.Convert2d(breakPlane);
            sourcePoint = this.SecondPoint;
            p2 = sourcePoint.Convert2d(breakPlane);
            p3 = this.Skew.Convert2d(breakPlane);

            // Completes the parallelogram: p4 = Skew + (FirstPoint − SecondPoint); with p1 (0,0),
            // p2 (10,0), p3 (10,5) this gives p4 (0,5).
            p4 = p3 + p2.GetVectorTo(p1);

            // Inner masking yields at most two break lines, one on each long edge; Outer masking
            // yields four linear lines around the whole boundary.
            if (this.MaskingType == BreakingMaskingType.Inner)
            {
                if (this.Lines == BreakingLines.First || Lines == BreakingLines.Both)
                {
                    Polyline breakingLine = new Polyline();
                    breakingLine.SetPropertiesFrom(this.BaseEntity);
                    // The polyline is built in break-plane 2D coordinates with isHatch false, so
                    // the overhang is included, and is then mapped back to world space.
                    List<BulgeVertex> bulVertices = GetBreakLine(Type, p1, p1.GetVectorTo(p2), style, false, left, scale,false);
                    foreach (var v in bulVertices)
                    {
                        breakingLine.AddVertexAt(breakingLine.NumberOfVertices, v.Vertex, v.Bulge, 0, 0);
                    }

                    breakingLine.TransformBy(Matrix3d.PlaneToWorld(breakPlane));
                    entitySet.Add(breakingLine);
                }
                if (Lines == BreakingLines.Second || Lines == BreakingLines.Both)
                {
                    Polyline breakingLine2 = new Polyline();
                    breakingLine2.SetPropertiesFrom(this.BaseEntity);
                    // The second line starts at Skew and runs parallel to the first edge but in
                    // the opposite direction, p3 toward p4, so it lies on the far side of the
                    // parallelogram.
                    List<BulgeVertex> bulVertices = GetBreakLine(Type, p3, p2.GetVectorTo(p1), style, false, left, scale,false);
                    foreach (var v in bulVertices)
                    {
                        breakingLine2.AddVertexAt(breakingLine2.NumberOfVertices, v.Vertex, v.Bulge, 0, 0);
                    }
                    breakingLine2.TransformBy(Matrix3d.PlaneToWorld(breakPlane));
                    entitySet.Add(breakingLine2);
                }
            }
            else
            {
                Polyline breakingLine = new Polyline();
                breakingLine.SetPropertiesFrom(this.BaseEntity);
                // Each of the four edges p1→p2, p2→p3, p3→p4, p4→p1 gets its own Linear polyline,
                // whatever the Type property holds.
                List<BulgeVertex> bulVertices = GetBreakLine(BreakingType.Linear, p1, p1.GetVectorTo(p2), style, false, left, scale, false);
                foreach (var v in bulVertices)
                {
                    breakingLine.AddVertexAt(breakingLine.NumberOfVertices, v.Vertex, v.Bulge, 0, 0);
                }
                breakingLine.TransformBy(Matrix3d.PlaneToWorld(breakPlane));
                entitySet.Add(breakingLine);

                Polyline breakingLine1 = new Polyline();
                breakingLine1.SetPropertiesFrom(this.BaseEntity);
                List<BulgeVertex> bulVertices1 = GetBreakLine(BreakingType.Linear, p2, p2.GetVectorTo(p3), style, false, left, scale, false);
                foreach (var v in bulVertices1)
                {
                    breakingLine1.AddVertexAt(breakingLine1.NumberOfVertices, v.Vertex, v.Bulge, 0, 0);
                }
                breakingLine1.TransformBy(Matrix3d.PlaneToWorld(breakPlane));
                entitySet.Add(breakingLine1);

                Polyline breakingLine2 = new Polyline();
                breakingLine2.SetPropertiesFrom(this.BaseEntity);
                List<BulgeVertex> bulVertices2 = GetBreakLine(BreakingType.Linear, p3, p3.GetVectorTo(p4), style, false, left, scale, false);
                foreach (var v in bulVertices2)
                {
                    breakingLine2.AddVertexAt(breakingLine2.NumberOfVertices, v.Vertex, v.Bulge, 0, 0);
                }
                breakingLine2.TransformBy(Matrix3d.PlaneToWorld(breakPlane));
                entitySet.Add(breakingLine2);
                Polyline breakingLine3 = new Polyline();
                breakingLine3.SetPropertiesFrom(this.BaseEntity);
                List<BulgeVertex> bulVertices3 = GetBreakLine(BreakingType.Linear, p4, p4.GetVectorTo(p1), style, false, left, scale, false);
                foreach (var v in bulVertices3)
                {
                    breakingLine3.AddVertexAt(breakingLine3.NumberOfVertices, v.Vertex, v.Bulge, 0, 0);
                }
                breakingLine3.TransformBy(Matrix3d.PlaneToWorld(breakPlane));
                entitySet.Add(breakingLine3);
            }
        }

        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            // Inner masking gives four grips: two corners, the middle of the edge opposite the
            // first one, and the centre; MoveGripPointsAt reads these ids.
            if (this.MaskingType == BreakingMaskingType.Inner)
            {
                Point3dCollection boundPoints = GetBoundPoints();
                TelrarexGripData gr = new TelrarexGripData();
                gr.GripPoint = boundPoints[0];
                gr.Id = 0;
                grips.Add(gr);

                gr = new TelrarexGripData();
                gr.GripPoint = boundPoints[1];
                gr.Id = 1;
                grips.Add(gr);

                gr = new TelrarexGripData();
                // bp[2] + (bp[0] − bp[1])/2 is the midpoint of edge bp[2]–bp[3], because
                // GetBoundPoints sets bp[3] = bp[0] + (bp[2] − bp[1]).
                gr.GripPoint = boundPoints[2] + boundPoints[1].GetVectorTo(boundPoints[0]) / 2;
                gr.Id = 2;
                grips.Add(gr);

                gr = new TelrarexGripData();
                // Midway along the diagonal from bp[0] to bp[2], which is the centre of the
                // parallelogram; dragging this grip moves the whole shape.
                gr.GripPoint = boundPoints[0] + boundPoints[0].GetVectorTo(boundPoints[2]) / 2;
                gr.Id = 3;
                grips.Add(gr);
            }
            else
            {
                // Outer masking gives grips 0 to 3 on the four corners and grips 4 to 7 on the
                // frame corners from GetOutPoints, in the same order.
                Point3dCollection boundPoints = GetBoundPoints();
                TelrarexGripData gr = new TelrarexGripData();
                gr.GripPoint = boundPoints[0];
                gr.Id = 0;
                grips.Add(gr);

                gr = new TelrarexGripData();
                gr.GripPoint = boundPoints[1];
                gr.Id = 1;
                grips.Add(gr);

                gr = new TelrarexGripData();
                gr.GripPoint = boundPoints[2];
                gr.Id = 2;
                grips.Add(gr);

                gr = new TelrarexGripData();
                gr.GripPoint = boundPoints[3];
                gr.Id = 3;
                grips.Add(gr);

                // Frame grips are numbered from 4 so their ids line up with cases 4 to 7 in
                // MoveGripPointsAt.
                int counter = 4;
                foreach (Point3d outPoint in GetOutPoints())
                {
                    gr = new TelrarexGripData();
                    gr.GripPoint = outPoint;
                    gr.Id = counter;
                    grips.Add(gr);
                    counter++;
                }
            }
        }

        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            Point3dCollection bp;
            // Every change is applied to this model-space boundary copy and written back to the
            // wipeout at the end; an early return leaves the boundary unchanged.
            bp = GetBoundPoints();

            if (this.MaskingType == BreakingMaskingType.Inner)
            {
                foreach (TelrarexGripData gr in grips)
                {
                    switch (gr.Id)
                    {
                        case 0:
                            bp[0] += offset;
                            break;
                        case 1:
                            bp[1] += offset;
                            break;
                        case 2:
                            // Only bp[2] moves, but bp[3] is recomputed from it below, so the
                            // whole edge bp[2]–bp[3] shifts with the midpoint grip.
                            bp[2] += offset;
                            break;
                        case 3:
                            // Moves every boundary point, including the closing point, so the
                            // whole parallelogram is translated.
                            for (int i = 0; i < bp.Count; i++)
                            {
                                bp[i] += offset;
                            }
                            break;
                    }
                }
            }
            else
            {
                // x and y split the drag offset into its components along the edge 0→1 and the
                // edge 1→2; the cases below combine them so the edges keep their directions.
                Vector3d vect21 = bp[0].GetVectorTo(bp[1]);
                Vector3d vect23 = bp[1].GetVectorTo(bp[2]);
                // Both unit vectors come from the boundary before any grip is moved, so all grips
                // in this loop share the same axes.
                double x = vect21.GetNormal().DotProduct(offset);
                double y = vect23.GetNormal().DotProduct(offset);

                foreach (TelrarexGripData gr in grips)
                {
                    Vector3d offset0, offset1, offset2, offset3;
                    offset0 = new Vector3d(0, 0, 0);
                    offset1 = new Vector3d(0, 0, 0);
                    offset2 = new Vector3d(0, 0, 0);
                    offset3 = new Vector3d(0, 0, 0);
                    bool TransformFlag;
                    TransformFlag = true;
                    switch (gr.Id)
                    {
                        case 0:
                            Point3d move0 = bp[0] + offset;
                            // The drag is dropped when a corner would land exactly on another
                            // corner, which would collapse an edge.
                            if (move0 == bp[1] || move0 == bp[2] || move0 == bp[3]) return;
                            offset0 = offset;
                            // Corner 0 moves by the full offset, and corner 1 moves only by the
                            // part along edge 1→2 so edge 0→1 keeps its direction; OutPoint moves
                            // with corner 0 so the frame keeps its margin.
                            offset1 = y * vect23.GetNormal();
                            offset3 = offset;
                            TransformFlag = false;
                            break;
                        case 1:
                            Point3d move1 = bp[1] + offset;
                            if (move1 == bp[0] || move1 == bp[2] || move1 == bp[3]) return;
                            offset1 = offset;
                            offset0 = y * vect23.GetNormal();
                            offset2 = x * vect21.GetNormal();
                            offset3 = y * vect23.GetNormal();
                            TransformFlag = false;
                            break;
                        case 2:
                            Point3d move2 = bp[2] + offset;
                            if (move2 == bp[1] || move2 == bp[0] || move2 == bp[3]) return;
                            offset2 = offset;
                            offset1 = x * vect21.GetNormal();
                            TransformFlag = false;
                            break;
                        case 3:
                            Point3d move3 = bp[3] + offset;
                            if (move3 == bp[1] || move3 == bp[2] || move3 == bp[0]) return;
                            offset0 = x * vect21.GetNormal();
                            offset2 = y * vect23.GetNormal();
                            offset3 = x * vect21.GetNormal();
                            TransformFlag = false;
                            break;
                        // Frame grips move only OutPoint. Grips 5 to 7 are mirror images of it, so
                        // an offset along a mirrored axis is negated: dragging grip 5 by +x along
                        // edge 0→1 moves OutPoint by −x, which widens the frame on both sides.
                        case 4:
                            offset3 = offset;
                            break;
                        case 5:
                            offset3 = -x * vect21.GetNormal() + y * vect23.GetNormal();
                            break;
                        case 6:
                            offset3 = -x * vect21.GetNormal() - y * vect23.GetNormal();
                            break;
                        case 7:
                            offset3 = x * vect21.GetNormal() - y * vect23.GetNormal();
                            break;
                    }

                    // For frame grips, the new OutPoint must have a negative projection on both
                    // edge directions measured from bp[0], so it stays beyond corner 0 on both
                    // axes; otherwise the move is dropped.
                    if (TransformFlag)
                    {
                        if (vect21.GetNormal().DotProduct(bp[0].GetVectorTo(OutPoint + offset3)) >= 0) return;
                        if (vect23.GetNormal().DotProduct(bp[0].GetVectorTo(OutPoint + offset3)) >= 0) return;
                    }
                    else
                    {

                        Vector3d vect4A, vect42, vect1A, vect13;
                        vect4A = (bp[0] + offset0).GetVectorTo(bp[1] + offset1);
                        vect42 = (bp[1] + offset1).GetVectorTo(bp[2] + offset2);
                        vect1A = bp[0].GetVectorTo(bp[2]);
                        vect13 = (bp[0] + offset0).GetVectorTo(bp[2] + offset2);
                        // The cross product of the moved edges must point the same way as the
                        // original one, so a corner drag cannot flip the parallelogram inside out.
                        if (vect21.CrossProduct(vect23).DotProduct(vect4A.CrossProduct(vect42)) < 0) return;
                        // The new diagonal 0→2 must not point opposite to the old one, which
                        // rejects drags that push a corner past its opposite corner.
                        if (vect1A.DotProduct(vect13) < 0) return;

                    }
                    bp[0] += offset0;
                    bp[1] += offset1;
                    bp[2] += offset2;
                    OutPoint += offset3;
                }
            }

            // The fourth corner is always rebuilt from the other three, and index 4 repeats index
            // 0 to close the clip boundary; both steps need at least five boundary points.
            bp[3] = bp[0] + bp[1].GetVectorTo(bp[2]);
            bp[4] = bp[0];
            {
                // The boundary is projected into a plane through the world origin with the break
                // normal, and that normal is passed to SetFrom.
                Plane plane = new Plane(new Point3d(0, 0, 0), GetBreakingPlane().Normal);

                {
                    Point2dCollection boundaryPoints = new Point2dCollection();
                    foreach (Point3d pt in bp)
                    {
                        boundaryPoints.Add(pt.Convert2d(plane));
                    }
                    this.BaseEntity.SetFrom(boundaryPoints, plane.Normal);
                    // Persists OutPoint and the other extended properties, since SetFrom only
                    // updates the wipeout's own boundary.
                    SaveXProp();
                }
            }

        }

        /// <summary>
        /// Returns the four corners of the Outer frame in the order OutPoint, beyond SecondPoint,
        /// beyond Skew, beyond the fourth corner, mirroring OutPoint's margins onto the far sides.
        /// </summary>
        List<Point3d> GetOutPoints()
        {
            List<Point3d> outList = new List<Point3d>();
            Vector3d vectAB, vectBC;
            vectAB = FirstPoint.GetVectorTo(SecondPoint);
            vectBC = SecondPoint.GetVectorTo(Skew);

            double XOut, YOut;
            // XOut and YOut are how far OutPoint lies before FirstPoint along each edge axis. With
            // FirstPoint (0,0), SecondPoint (10,0), Skew (10,4) and OutPoint (−2,−1), XOut = 2 and
            // YOut = 1.
            XOut = (-vectAB).GetNormal().DotProduct(FirstPoint.GetVectorTo(OutPoint));
            YOut = (-vectBC).GetNormal().DotProduct(FirstPoint.GetVectorTo(OutPoint));

            Point3d Outpoint1, Outpoint2, Outpoint3;

            // Moving by 2·XOut plus the edge length puts the point the same margin past the far
            // corner. In the example above the result is (12,−1), then (12,5) and (−2,5), a frame
            // reaching 2 past each end and 1 past each side.
            Outpoint1 = OutPoint + vectAB.GetNormal() * (2 * XOut + vectAB.Length);
            Outpoint2 = Outpoint1 + vectBC.GetNormal() * (2 * YOut + vectBC.Length);
            Outpoint3 = OutPoint + vectBC.GetNormal() * (2 * YOut + vectBC.Length);

            outList.Add(OutPoint);
            outList.Add(Outpoint1);
            outList.Add(Outpoint2);
            outList.Add(Outpoint3);

            return outList;
        }

        /// <summary>
        /// OutPoint is not part of the wipeout boundary, so it is transformed here separately and
        /// saved, or it would be left behind on move, rotate or scale.
        /// </summary>
        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            this.OutPoint = transform * this.OutPoint;
            this.SaveXProp();
        }

        public override bool WorldDraw(WorldDraw wd)
        {
            bool left;
            Point3d tp = SecondPoint;
            // Same orientation test as in Explode. It decides which way the break lines run and in
            // what order the straight sides of the Inner fill are added.
            left = (tp.X * Skew.Y + FirstPoint.X * tp.Y + FirstPoint.Y * Skew.X - (FirstPoint.Y * tp.X + tp.Y * Skew.X + FirstPoint.X * Skew.Y)) > 0;
            double scale;
            scale = this.OverallScale;

            IBreakingStyle style;
            style = this.Style as IBreakingStyle;

            EntityColor trueColor = wd.SubEntityTraits.TrueColor;
            {

                // The background colour is read on every draw, so the mask follows background
                // changes without a stored setting.
                EntityColor BgColor = Telrarex.Helpers.BackgroundHelper.GetBgColor(wd);
                this._backgroundColor = Autodesk.AutoCAD.Colors.Color.FromRgb(BgColor.Red, BgColor.Green, BgColor.Blue);

                Plane breakPlane;
                breakPlane = GetBreakingPlane();
                CoordinateSystem3d cSys;
                cSys = breakPlane.GetCoordinateSystem();

                Point2d p1, p2, p3, p4;
                Point3d sourcePoint;
                sourcePoint = this.FirstPoint;
                p1 = sourcePoint.Convert2d(breakPlane);
                sourcePoint = this.SecondPoint;
                p2 = sourcePoint.Convert2d(breakPlane);
                sourcePoint = Skew;
                p3 = sourcePoint.Convert2d(breakPlane);

                p4 = p3 + p2.GetVectorTo(p1);

                // Inner masking builds one closed loop: the first edge (break line or straight
                // side), then the opposite edge, then back to the start.
                if (this.MaskingType == BreakingMaskingType.Inner)
                {
                    HatchLoop hl;
                    hl = new HatchLoop(HatchLoopTypes.Polyline);
                    List<BulgeVertex> bulVertices1, bulVertices2;
                    bulVertices1 = new List<BulgeVertex>();
                    bulVertices2 = new List<BulgeVertex>();
                    if (this.Lines == BreakingLines.First || Lines == BreakingLines.Both)
                    {
                        // isHatch is true, so the fill follows the edge between the corners
                        // without the overhang that the drawn lines have.
                        bulVertices1 = GetBreakLine(Type, p1, p1.GetVectorTo(p2), style, false, left, scale,true);
                    }
                    else
                    {
                        // The straight fallback lists the corners in the order GetBreakLine would
                        // use after its reversal for left false, so both halves of the loop run
                        // the same way round (p1, p2, p3, p4 or p2, p1, p4, p3).
                        if (left)
                        {
                            bulVertices1.Add(new BulgeVertex(p1, 0));
                            bulVertices1.Add(new BulgeVertex(p2, 0));
                        }
                        else
                        {
                            bulVertices1.Add(new BulgeVertex(p2, 0));
                            bulVertices1.Add(new BulgeVertex(p1, 0));
                        }
                    }
                    foreach (BulgeVertex bv in bulVertices1)
                    {
                        hl.Polyline.Add(bv);
                    }

                    if (Lines == BreakingLines.Second || Lines == BreakingLines.Both)
                    {
                        bulVertices2 = GetBreakLine(Type, p3, p2.GetVectorTo(p1), style, false, left, scale,true);
                    }
                    else
                    {
                        if (left)
                        {
                            bulVertices2.Add(new BulgeVertex(p3, 0));
                            bulVertices2.Add(new BulgeVertex(p4, 0));
                        }
                        else
                        {
                            bulVertices2.Add(new BulgeVertex(p4, 0));
                            bulVertices2.Add(new BulgeVertex(p3, 0));
                        }
                    }
                    foreach (BulgeVertex bv in bulVertices2)
                    {
                        hl.Polyline.Add(bv);
                    }

                    // Repeats the first vertex to close the loop.
                    hl.Polyline.Add(new BulgeVertex(hl.Polyline[0].Vertex, 0));

                    Hatch hat;
                    hat = new Hatch();
                    hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hat.Color = _backgroundColor;
                    if (hl.Polyline.Count != 0) hat.AppendLoop(hl);
                    // The loop is in break-plane 2D coordinates, so the hatch is moved back with a
                    // transform built from that plane's origin and axes.
                    hat.TransformBy(Geo.CSToWorld(cSys.Origin, cSys.Xaxis, cSys.Yaxis));

                    // Fills are skipped while dragging, so only the break lines follow the cursor;
                    // the hatch is a temporary object and is disposed after drawing in either
                    // case.
                    if (!wd.IsDragging) hat.WorldDraw(wd);
                    hat.Dispose();
                }
                else
                {
                    // Outer masking draws four separate fills. Each is bounded by one frame
                    // corner, the break line along one edge, the next frame corner and back, so
                    // together they cover the band between the parallelogram and the frame.
                    List<Point3d> outPoints;
                    outPoints = GetOutPoints();

                    HatchLoop hl;
                    Hatch hat;

                    hl = new HatchLoop(HatchLoopTypes.Polyline);
                    hl.Polyline.Add(new BulgeVertex(outPoints[0].Convert2d(breakPlane), 0));
                    List<BulgeVertex> bulVertices;
                    // left is forced to true so each edge is traced in its own direction, which
                    // matches the order of the frame corners added before and after it.
                    bulVertices = GetBreakLine(BreakingType.Linear, p1, p1.GetVectorTo(p2), style, false, true, scale, true);
                    foreach (BulgeVertex v in bulVertices)
                    {
                        hl.Polyline.Add(v);
                    }
                    hl.Polyline.Add(new BulgeVertex(outPoints[1].Convert2d(breakPlane), 0));
                    hl.Polyline.Add(new BulgeVertex(outPoints[0].Convert2d(breakPlane), 0));
                    hat = new Hatch();
                    hat.SetDatabaseDefaults();
                    hat.Color = _backgroundColor;
                    hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    if (hl.Polyline.Count != 0) hat.AppendLoop(hl);
                    hat.TransformBy(Geo.CSToWorld(cSys.Origin, cSys.Xaxis, cSys.Yaxis));
                    if (!wd.IsDragging) hat.WorldDraw(wd);
                    hat.Dispose();

                    hl = new HatchLoop(HatchLoopTypes.Polyline);
                    hl.Polyline.Add(new BulgeVertex(outPoints[1].Convert2d(breakPlane), 0));
                    bulVertices = GetBreakLine(BreakingType.Linear, p2, p2.GetVectorTo(p3), style, false, true, scale, true);
                    foreach (BulgeVertex v in bulVertices)
                    {
                        hl.Polyline.Add(v);
                    }
                    hl.Polyline.Add(new BulgeVertex(outPoints[2].Convert2d(breakPlane), 0));
                    hl.Polyline.Add(new BulgeVertex(outPoints[1].Convert2d(breakPlane), 0));
                    hat = new Hatch();
                    hat.SetDatabaseDefaults();
                    hat.Color = _backgroundColor;
                    hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    if (hl.Polyline.Count != 0) hat.AppendLoop(hl);
                    hat.TransformBy(Geo.CSToWorld(cSys.Origin, cSys.Xaxis, cSys.Yaxis));
                    if (!wd.IsDragging) hat.WorldDraw(wd);
                    hat.Dispose();

                    hl = new HatchLoop(HatchLoopTypes.Polyline);
                    hl.Polyline.Add(new BulgeVertex(outPoints[2].Convert2d(breakPlane), 0));
                    bulVertices = GetBreakLine(BreakingType.Linear, p3, p3.GetVectorTo(p4), style, false, true, scale, true);
                    foreach (BulgeVertex v in bulVertices)
                    {
                        hl.Polyline.Add(v);
                    }
                    hl.Polyline.Add(new BulgeVertex(outPoints[3].Convert2d(breakPlane), 0));
                    hl.Polyline.Add(new BulgeVertex(outPoints[2].Convert2d(breakPlane), 0));
                    hat = new Hatch();
                    hat.SetDatabaseDefaults();
                    hat.Color = _backgroundColor;
                    hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    if (hl.Polyline.Count != 0) hat.AppendLoop(hl);
                    hat.TransformBy(Geo.CSToWorld(cSys.Origin, cSys.Xaxis, cSys.Yaxis));
                    if (!wd.IsDragging) hat.WorldDraw(wd);
                    hat.Dispose();

                    hl = new HatchLoop(HatchLoopTypes.Polyline);
                    hl.Polyline.Add(new BulgeVertex(outPoints[3].Convert2d(breakPlane), 0));
                    bulVertices = GetBreakLine(BreakingType.Linear, p4, p4.GetVectorTo(p1), style, false, true, scale, true);
                    foreach (BulgeVertex v in bulVertices)
                    {
                        hl.Polyline.Add(v);
                    }
                    hl.Polyline.Add(new BulgeVertex(outPoints[0].Convert2d(breakPlane), 0));
                    hl.Polyline.Add(new BulgeVertex(outPoints[3].Convert2d(breakPlane), 0));
                    hat = new Hatch();
                    hat.SetDatabaseDefaults();
                    hat.Color = _backgroundColor;
                    hat.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    if (hl.Polyline.Count != 0) hat.AppendLoop(hl);
                    hat.TransformBy(Geo.CSToWorld(cSys.Origin, cSys.Xaxis, cSys.Yaxis));
                    if (!wd.IsDragging) hat.WorldDraw(wd);
                    hat.Dispose();
                }

                // Puts back the colour that was current before the fills, so the break lines are
                // drawn with the entity's own colour.
                wd.SubEntityTraits.TrueColor = trueColor;

                DBObjectCollection exPl = new DBObjectCollection();
                try
                {
                    // The break lines are drawn after the fills, under selection marker 1; each
                    // exploded polyline is disposed once drawn, and the collection is disposed
                    // even if drawing throws.
                    wd.SubEntityTraits.SetSelectionMarker((IntPtr)1);
                    Explode(exPl);

                    foreach (Drawable d in exPl)
                    {
                        d.WorldDraw(wd);
                        d.Dispose();
                    }
                }
                finally
                {
                    if (exPl != null) exPl.Dispose();
                }
                return true;
            }

        }

        /// <summary>
        /// Pixel-space clip points are 2D; z is set to 0 before PixelToModelTransform is applied.
        /// </summary>
        internal static Point3d To3dPoint(Point2d p)
        {
            return new Point3d(p.X, p.Y, 0);
        }

        /// <summary>
        /// Maps every clip-boundary point to model space, then forces index 3 to bp[0] + (bp[2] −
        /// bp[1]) so callers always see an exact parallelogram, even if the stored fourth point has
        /// drifted.
        /// </summary>
        Point3dCollection GetBoundPoints()
        {
            Point2dCollection bp = BaseEntity.GetClipBoundary();
            Point3dCollection bb = new Point3dCollection();
            foreach (Point2d p in bp)
            {
                Point3d modelPoint = BaseEntity.PixelToModelTransform * new Point3d(p.X, p.Y, 0);
                bb.Add(modelPoint);
            }
            bb[3] = bb[0] + bb[1].GetVectorTo(bb[2]);
            return bb;
        }

        /// <summary>
        /// Returns bulge vertices in 2D for one break line from startPoint along direction; the
        /// vertices are only returned, and callers add them to a polyline or hatch loop.
        /// </summary>
        public static List<BulgeVertex> GetBreakLine(BreakingType type, Point2d startPoint, Vector2d direction, IBreakingStyle style, bool forJig, bool left, double scale,bool isHatch = false)
        {
            // For a right-hand orientation the line is traced from the far end back, so the
            // zig-zag or wave keeps the same side relative to the shape.
            if (!left)
            {
                startPoint = startPoint + direction;
                direction = -direction;
            }
            List<BulgeVertex> outList = new List<BulgeVertex>();
            // Unit normal rotated 90° anticlockwise from the direction; it sets the side toward
            // which the zig-zag peaks and the cylinder arcs bulge.
            Vector2d normal = new Vector2d(Math.Cos(direction.Angle + Math.PI / 2), Math.Sin(direction.Angle + Math.PI / 2));
            Point2d middlePoint = startPoint + direction / 2;

            Vector2d unitVect = direction / direction.Length;
            if (type == BreakingType.Linear)
            {
                // Style sizes are in drawing units before OverallScale, so a style zig-zag of 2 at
                // scale 10 becomes 20.
                double zigzagLength = style.ZigzagLength * scale;
                double zigzagWidth = style.ZigzagWidth * scale;
                double overhang = style.Overhang * scale;
                if (!isHatch)
                {
                    // Drawn lines extend by the overhang beyond both corners; hatch outlines start
                    // exactly at the corners so the fill does not leak past the shape.
                    outList.Add(new BulgeVertex(startPoint - unitVect * overhang, 0));
                }
                else
                {
                    outList.Add(new BulgeVertex(startPoint, 0));
                }
                // With length 10, zig-zag length 2, width 1 and overhang 0.5, the vertices fall at
                // −0.5 and 4 along the line, then at 4.5 offset +0.5 and 5.5 offset −0.5 across
                // it, then at 6 and 10.5.
                outList.Add(new BulgeVertex(startPoint + unitVect * (direction.Length - zigzagLength) / 2, 0));
                outList.Add(new BulgeVertex(middlePoint - unitVect * zigzagLength / 4 + zigzagWidth * normal / 2, 0));
                outList.Add(new BulgeVertex(middlePoint + unitVect * zigzagLength / 4 - zigzagWidth * normal / 2, 0));
                outList.Add(new BulgeVertex(startPoint + unitVect * (direction.Length + zigzagLength) / 2, 0));

                if (!isHatch)
                {
                    outList.Add(new BulgeVertex(startPoint + direction + unitVect * overhang, 0));
                }
                else
                {
                    outList.Add(new BulgeVertex(startPoint + direction, 0));
                }
            }
            else if (type == BreakingType.Curvilinear)
            {
                // The wave is two opposite arcs meeting at the midpoint. With length 16 and
                // WaveRatio 4, chord = 4, height = (16 − 4)/4 = 3, bulge1 = 16/12 and the final
                // bulge is tan(atan(1.333)/2) = 0.5.
                double chord = direction.Length / style.WaveRatio;
                double height = (direction.Length * direction.Length / 16 - chord * chord / 4) / chord;
                double bulge1 = direction.Length / (4 * height);
                double bulgeRes1 = Math.Tan(Math.Atan(bulge1) / 2);
                // The two halves get opposite signs, so the first arc bulges to one side and the
                // second to the other, giving an S shape.
                outList.Add(new BulgeVertex(startPoint, -bulgeRes1));
                outList.Add(new BulgeVertex(middlePoint, bulgeRes1));
                outList.Add(new BulgeVertex(startPoint + direction, 0));
            }
            else if (type == BreakingType.Cylindrical)
            {
                // With length 16 and WaveRatio 2, chord = 4, angle = 4/(8 − 4) = 1 and bulge1 =
                // tan(π/8) ≈ 0.414; chord is also how far the end loops are offset along and
                // across the line.
                double chord = direction.Length / (2 * style.WaveRatio);
                double angle = chord / (direction.Length / 2 - chord);
                double bulge1 = Math.Tan(Math.Atan(angle) / 2);
                // A bulge of tan(π/8) is a quarter-circle arc and tan(π/4) = 1 is a half circle,
                // so the ends turn through 90° and the far loop through 180°.
                outList.Add(new BulgeVertex(startPoint, -Math.Tan(Math.PI / 8)));
                outList.Add(new BulgeVertex(startPoint + unitVect * chord + normal * chord, -bulge1));
                outList.Add(new BulgeVertex(middlePoint, bulge1));
                outList.Add(new BulgeVertex(startPoint + direction - unitVect * chord - normal * chord, Math.Tan(Math.PI / 4)));
                outList.Add(new BulgeVertex(startPoint + direction - unitVect * chord + normal * chord, bulge1));
                // Outside of jig mode the path goes back through the midpoint and ends at the far
                // corner. In jig mode it stops at the midpoint; the calls in this class always
                // pass false.
                if (!forJig)
                {
                    outList.Add(new BulgeVertex(middlePoint, -bulge1));
                    outList.Add(new BulgeVertex(startPoint + direction - unitVect * chord + normal * chord, -Math.Tan(Math.PI / 8)));
                    outList.Add(new BulgeVertex(startPoint + direction, 0));
                }
                else
                {
                    outList.Add(new BulgeVertex(middlePoint, 0));
                }
            }

            return outList;
        }
    }
}
