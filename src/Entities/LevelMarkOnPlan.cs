/*
 * Renders an elevation value as a plan level mark: formatted text, an optional box or underline
 * around it, and, for each leader line, a filled dot at its first vertex joined to the nearest
 * border corner. WorldDraw, Explode and GetObjectSnapPoints each rebuild the same four corners
 * from InsertionPoint, the style gap and the measured text size. Leader lines are addressed by one
 * flat index counted across all leaders in enumeration order. The vertex helpers and the grips
 * share that index: grip Id 0 is the base point, Id 1 adds a leader, and Id index plus 2 is a
 * vertex.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.GraphicsInterface;
using Telrarex.Styles;
using Telrarex.GripPoints;
using System.Resources;
using Telrarex.Helpers;

namespace Telrarex.Entities
{
public class LevelMarkOnPlan : TextualLeader, ILevelMarkOnPlan, IMoniker
{
    #region private_members
        /// <summary>
        /// Backing fields for Value, BorderType and ShowPlusSign. They are reached through those
        /// properties, and each accessor calls OnProperty before it touches the field.
        /// </summary>
        private double _value;
        private LevelMarkOnPlanBorderType _borderType;
        private bool _showPlusSign;

        /// <summary>
        /// Returns whichever of p1 to p4 is nearest to p. The comparisons are strict, so on a tie
        /// the earlier candidate wins. Passing a point twice, as in (bp, bp, v1, v1), narrows the
        /// choice to two corners.
        /// </summary>
        private Point3d GetClosest(Point3d p, Point3d p1, Point3d p2, Point3d p3, Point3d p4)
        {
            Point3d result = p1;
            if (p.DistanceTo(p2) < p.DistanceTo(result))
                result = p2;
            if (p.DistanceTo(p3) < p.DistanceTo(result))
                result = p3;
            if (p.DistanceTo(p4) < p.DistanceTo(result))
                result = p4;
            return result;
        }

        /// <summary>
        /// Walks every leader and each of its leader lines in enumeration order, counting the lines
        /// in one running index, and returns the first vertex of line number numLeader. With two
        /// leaders holding 2 and 1 lines, indexes 0 and 1 fall on the first leader and index 2 on
        /// the second. An index past the end yields (0,0,0).
        /// </summary>
        private Point3d GetLeaderVertex(int numLeader)
        {
            int num = 0;
            foreach (object obj in BaseEntity.GetLeaderIndexes())
            {
                int leader = (int)obj;
                foreach (object obj2 in BaseEntity.GetLeaderLineIndexes(leader))
                {
                    int leaderLine = (int)obj2;

                    Point3d leaderStart = BaseEntity.GetFirstVertex(leaderLine);
                    if (num == numLeader)
                    {
                        return leaderStart;
                    }
                    num++;
                }

            }
            return new Point3d(0, 0, 0);
        }

        /// <summary>
        /// Uses the same flat numbering as GetLeaderVertex and moves that line's first vertex to p.
        /// An out-of-range index changes nothing.
        /// </summary>
        private void SetLeaderVertex(int numLeader, Point3d p)
        {
            int num = 0;
            foreach (object obj in BaseEntity.GetLeaderIndexes())
            {
                int leader = (int)obj;
                foreach (object obj2 in BaseEntity.GetLeaderLineIndexes(leader))
                {
                    int leaderLine = (int)obj2;
                    if (num == numLeader)
                    {
                        BaseEntity.SetFirstVertex(leaderLine, p);
                        return;
                    }
                    num++;
                }

            }
        }

        /// <summary>
        /// Counts the leader lines across all leaders, which is the upper bound of the flat index
        /// used by the vertex helpers and the grips.
        /// </summary>
        private int GetNumLeaders()
        {
            int num = 0;
            foreach (object obj in BaseEntity.GetLeaderIndexes())
            {
                int leader = (int)obj;
                num += BaseEntity.GetLeaderLineIndexes(leader).Count;
            }
            return num;
        }
    #endregion private_members

    #region public_members
        public LevelMarkOnPlan(Entity acadEnt) : base(acadEnt)
        {}

        public LevelMarkOnPlan(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule)
        {}

        public override String EntityName
        {
            get { return Properties.Resources.LevelMarkOnPlan; }
        }

        [XProperty(1040, 0.0)]
        public double Value
        {
            get
            {
                OnProperty();
                return _value;
            }
            set
            {
                OnProperty();
                _value = value;
            }
        }

        /// <summary>
        /// Builds the label from Value rounded to three decimals, using the culture picked for the
        /// style's DecimalSeparator. A plus sign is prefixed only when ShowPlusSign is set and the
        /// value is strictly positive. So 1.5 gives "+1.500" and 0 gives "0.000", while -0.25 gives
        /// "-0.250" with the minus coming from the format itself; 2.34567 rounds to "2.346".
        /// </summary>
        public String DisplayValue
        {
            get
            {
                double levelValue = Value;

                String signPrefix = String.Empty;
                
                if (levelValue > 0 && ShowPlusSign)
                    signPrefix = "+";
            
                string decimalSeparator = null;   
                
                decimalSeparator = (this.Style as LevelMarkOnPlanStyle).DecimalSeparator;
                var culture = MLeaderWrapper.GetCultureInfo(decimalSeparator);
                
                return signPrefix + String.Format(culture, "{0:0.000}", levelValue);
            }
        }

        /// <summary>
        /// Alias for ContentsPosition. The border corners, the grips and the snap points are all
        /// laid out relative to it.
        /// </summary>
        public Point3d InsertionPoint
        {
            get { return ContentsPosition; }
            set { ContentsPosition = value; }
        }

        [XProperty(1070, LevelMarkOnPlanBorderType.Box)]
        public LevelMarkOnPlanBorderType BorderType
        {
            get
            {
                OnProperty();
                return _borderType;
            }
            set
            {
                OnProperty();
                _borderType = value;
            }
        }

        [XProperty(1071, false)]
        public bool ShowPlusSign
        {
            get
            {
                OnProperty();
                return _showPlusSign;
            }
            set
            {
                OnProperty();
                _showPlusSign = value;
            }
        }

        public override Guid GetClassID()
        {
            return new Guid("BB0849F2-050C-4f8e-BEDF-41AC740BEBB5");
        }

        /// <summary>
        /// Grip 0 sits at the border's lower-left corner, one gap left of and below InsertionPoint.
        /// Grip 1 sits at the upper-left corner, gap plus scaled text height above the insertion
        /// point. Grips from Id 2 onward sit at each leader line's first vertex in flat order, and
        /// MoveGripPointsAt decodes them by subtracting 2.
        /// </summary>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            //get CS
            Plane plane = BaseEntity.GetPlane();
            CoordinateSystem3d cs = plane.GetCoordinateSystem();

            // The style gap is scaled by OverallScale only, so grip positions follow the
            // annotation scale.
            double gap = (this.Style as LevelMarkOnPlanStyle).Gap * OverallScale; 

            //add base point grip
            TelrarexGripData bPoint = new TelrarexGripData();
            bPoint.GripPoint = InsertionPoint - (cs.Xaxis * gap + cs.Yaxis * gap);
            bPoint.Id = 0;
            grips.Add(bPoint);

            //add add/remove vert grip
            TelrarexAddRemoveGripData arVert = new TelrarexAddRemoveGripData();
            arVert.GripPoint = InsertionPoint - (cs.Xaxis * gap) + cs.Yaxis * (this.TextHeight * OverallScale + gap);
            arVert.Id = 1;
            grips.Add(arVert);

            //grips leaders verticies
            for (int i = 0; i < GetNumLeaders(); i++)
            {
                bPoint = new TelrarexGripData();
                bPoint.GripPoint = GetLeaderVertex(i);
                bPoint.Id = i + 2;
                grips.Add(bPoint);
            }

        }

        /// <summary>
        /// Answers only endpoint snap. It offers the four border corners, computed as in WorldDraw
        /// but with the gap scaled by OverallScale alone, plus each leader line's first vertex. All
        /// four corners are offered whatever the BorderType is.
        /// </summary>
        public override void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
        {
            double gap = (this.Style as LevelMarkOnPlanStyle).Gap * OverallScale;

            Plane graphPlane = new Plane(BaseEntity.GetPlane().PointOnPlane, BaseEntity.Normal);

            CoordinateSystem3d cs = graphPlane.GetCoordinateSystem();

            if (snapMode == ObjectSnapModes.ModeEnd)
            {
                // A temporary DBText is used only to measure the label width. It is disposed once
                // the corners are computed.
                DBText text = new DBText();
                text.TextString = DisplayValue;
                text.TextStyleId = BaseEntity.TextStyleId;
                text.Height = this.TextHeight * OverallScale;

                double textWidth = text.GeometricExtents.MaxPoint.X - text.GeometricExtents.MinPoint.X;
                text.Position = ContentsPosition;
                double textHeight = text.Height;

                Point3d bp = InsertionPoint - (cs.Xaxis.GetNormal() * gap + cs.Yaxis.GetNormal() * gap);

                Point3d v1 = bp + cs.Xaxis.GetNormal() * (textWidth + 2 * gap);
                Point3d v2 = v1 + cs.Yaxis.GetNormal() * (textHeight + 2 * gap);
                Point3d v3 = v2 - cs.Xaxis.GetNormal() * (textWidth + 2 * gap);
                text.Dispose();
                snapPoints.Add(bp);
                snapPoints.Add(v1);
                snapPoints.Add(v2);
                snapPoints.Add(v3);
                
                for (int i = 0; i < GetNumLeaders(); i++)
                {
                    snapPoints.Add(GetLeaderVertex(i));
                }
            }
        }

        /// <summary>
        /// Applies each dragged grip according to its Id. SaveXProp runs once, after every grip in
        /// the collection has been handled.
        /// </summary>
        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            foreach (TelrarexGripData grip in grips)
            {
                if (grip.Id == 0)
                {
                    InsertionPoint = InsertionPoint + offset; //base point
                }
                else if (grip.Id == 1)
                {
                    // A zero-length offset adds nothing. Otherwise a new leader line is added at
                    // the grip's dragged position.
                    if (!offset.IsZeroLength())
                    {
                        BaseEntity.AddLeaderLine(grip.GripPoint + offset);
                    } 
                }
                else // leader verticies
                {
                    // Vertex grips carry the flat index plus 2, so Id 2 moves the first leader
                    // line's vertex.
                    Point3d pVertex = GetLeaderVertex(grip.Id - 2);
                    pVertex = pVertex + offset;
                    SetLeaderVertex(grip.Id - 2, pVertex);
                }
            }
            SaveXProp();
        }

        public override bool WorldDraw(WorldDraw wd)
        {
            Plane graphPlane = BaseEntity.GetPlane();
            CoordinateSystem3d cs = graphPlane.GetCoordinateSystem();

            // Length of the plane's X axis, mapped from the 2D unit vector. The gap and marker
            // radius are multiplied by it as well as by OverallScale.
            double planeScale = new Vector3d(graphPlane, Vector2d.XAxis).Length;

            double gap = (this.Style as LevelMarkOnPlanStyle).Gap * planeScale * OverallScale;
            double markerRadius = (this.Style as LevelMarkOnPlanStyle).MarkerRadius * planeScale * OverallScale;

            // Marker 15001 tags the text and border. Each leader line later gets 5001 plus its
            // index, so leader lines are picked separately from the label.
            wd.SubEntityTraits.SetSelectionMarker(new IntPtr(15001));

            DBText text = new DBText();
            text.SetPropertiesFrom(BaseEntity);
            text.TextString = DisplayValue;
            text.TextStyleId = BaseEntity.TextStyleId;
            text.Height = this.TextHeight * OverallScale;

            // The width is measured before Normal, Position and Rotation are set, so the X extent
            // is that of the unrotated text.
            double textWidth = text.GeometricExtents.MaxPoint.X - text.GeometricExtents.MinPoint.X;
            text.Normal = graphPlane.Normal;
            text.Position = ContentsPosition;
            Plane graphPlane2 = new Plane(BaseEntity.GetPlane().PointOnPlane, BaseEntity.Normal);
            text.Rotation = cs.Xaxis.AngleOnPlane(graphPlane2);
            text.WorldDraw(wd);
            double textHeight = text.Height;

            // With gap 1, text 10 wide and 2.5 high, axes aligned with world and InsertionPoint at
            // (0,0), this gives bp (-1,-1), v1 (11,-1), v2 (11,3.5) and v3 (-1,3.5).
            Point3d bp = InsertionPoint - (cs.Xaxis.GetNormal() * gap + cs.Yaxis.GetNormal() * gap);

            Point3d v1 = bp + cs.Xaxis.GetNormal() * (textWidth + 2 * gap);
            Point3d v2 = v1 + cs.Yaxis.GetNormal() * (textHeight+2*gap);
            Point3d v3 = v2 - cs.Xaxis.GetNormal() * (textWidth + 2 * gap);
            text.Dispose();

            // Box draws all four edges and Underline draws only bp to v1. Any other BorderType
            // draws no border, but the leaders are still drawn.
            if (BorderType == LevelMarkOnPlanBorderType.Box)
            {
                Line l1 = new Line(bp, v1);
                l1.SetPropertiesFrom(BaseEntity);
                l1.WorldDraw(wd);
                l1.Dispose();

                Line l2 = new Line(v1, v2);
                l2.SetPropertiesFrom(BaseEntity);
                l2.WorldDraw(wd);
                l2.Dispose();
  
                Line l3 = new Line(v2, v3);
                l3.SetPropertiesFrom(BaseEntity);
                l3.WorldDraw(wd);
                l3.Dispose();

                Line l4 = new Line(v3, bp);
                l4.SetPropertiesFrom(BaseEntity);
                l4.WorldDraw(wd);
                l4.Dispose();
            }
            else if (BorderType == LevelMarkOnPlanBorderType.Underline)
            {                
                Line l1 = new Line(bp, v1);
                l1.SetPropertiesFrom(BaseEntity);
                l1.WorldDraw(wd);
                l1.Dispose();
             }
            
            // FillAlways makes the leader dots solid circles. The previous fill type is restored
            // after the loop so geometry drawn later is not filled.
            FillType oldFillType = wd.SubEntityTraits.FillType;
            wd.SubEntityTraits.FillType = FillType.FillAlways;

            foreach (object obj in BaseEntity.GetLeaderIndexes())
            {
                int leader = (int)obj;
                foreach (object obj2 in BaseEntity.GetLeaderLineIndexes(leader))
                {
                    int leaderLine = (int)obj2;
                    
                    Point3d leaderStart = BaseEntity.GetFirstVertex(leaderLine);
                    wd.SubEntityTraits.SetSelectionMarker(new IntPtr(5001 + leaderLine));
                    wd.Geometry.Circle(leaderStart, markerRadius, graphPlane.Normal);

                    Line l1 = null;
                    if (BorderType == LevelMarkOnPlanBorderType.Box)
                    {
                        // Box leaders run to the nearest of the four corners. Otherwise only bp
                        // and v1, the ends of the underline, are candidates.
                        l1 = new Line(leaderStart, GetClosest(leaderStart, bp, v1, v2, v3));
                    }
                    else
                    {
                        l1 = new Line(leaderStart, GetClosest(leaderStart, bp, bp, v1, v1));
                    }
                    
                    l1.SetPropertiesFrom(BaseEntity);
                    l1.WorldDraw(wd);
                    l1.Dispose();
                }

            }

            wd.SubEntityTraits.FillType = oldFillType;

            return true;
        }

        /// <summary>
        /// Produces the geometry WorldDraw shows, but as standalone entities added to entitySet
        /// instead of being drawn and disposed. The solid leader dot becomes a SOLID hatch.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            Plane graphPlane = new Plane(BaseEntity.GetPlane().PointOnPlane, BaseEntity.Normal);

            CoordinateSystem3d cs = BaseEntity.GetPlane().GetCoordinateSystem();
            // A second copy of the plane's coordinate system is used for the hatch radius offsets
            // and the final hatch transform.
            CoordinateSystem3d baseCS = BaseEntity.GetPlane().GetCoordinateSystem();

            double planeScale = new Vector3d(graphPlane, Vector2d.XAxis).Length;

            double gap = (this.Style as LevelMarkOnPlanStyle).Gap * planeScale * OverallScale;
            double markerRadius = (this.Style as LevelMarkOnPlanStyle).MarkerRadius * planeScale * OverallScale;

            DBText text = new DBText();
            text.SetPropertiesFrom(BaseEntity);
            text.TextString = DisplayValue;
            text.TextStyleId = BaseEntity.TextStyleId;
            text.Height = this.TextHeight * OverallScale;

            double textWidth = text.GeometricExtents.MaxPoint.X - text.GeometricExtents.MinPoint.X;
            text.Normal = graphPlane.Normal;
            text.Position = ContentsPosition;
            text.Rotation = cs.Xaxis.AngleOnPlane(graphPlane);

            // Unlike in WorldDraw, the text and lines here are handed to entitySet rather than
            // disposed.
            entitySet.Add(text);
                        
            double textHeight = text.Height;

            Point3d bp = InsertionPoint - (cs.Xaxis.GetNormal() * gap + cs.Yaxis.GetNormal() * gap);

            Point3d v1 = bp + cs.Xaxis.GetNormal() * (textWidth + 2 * gap);
            Point3d v2 = v1 + cs.Yaxis.GetNormal() * (textHeight + 2 * gap);
            Point3d v3 = v2 - cs.Xaxis.GetNormal() * (textWidth + 2 * gap);

            if (BorderType == LevelMarkOnPlanBorderType.Box)
            {
                Line l1 = new Line(bp, v1);
                l1.SetPropertiesFrom(BaseEntity);
                entitySet.Add(l1);

                Line l2 = new Line(v1, v2);
                l2.SetPropertiesFrom(BaseEntity);
                entitySet.Add(l2);

                Line l3 = new Line(v2, v3);
                l3.SetPropertiesFrom(BaseEntity);
                entitySet.Add(l3);
                Line l4 = new Line(v3, bp);
                l4.SetPropertiesFrom(BaseEntity);
                entitySet.Add(l4);
            }
            else if (BorderType == LevelMarkOnPlanBorderType.Underline)
            { 
                Line l1 = new Line(bp, v1);
                l1.SetPropertiesFrom(BaseEntity);
                entitySet.Add(l1);
            }
            
            foreach (object obj in BaseEntity.GetLeaderIndexes())
            {
                int leader = (int)obj;
                foreach (object obj2 in BaseEntity.GetLeaderLineIndexes(leader))
                {
                    int leaderLine = (int)obj2;
                    
                    Point3d leaderStart = BaseEntity.GetFirstVertex(leaderLine);

                    Hatch hatch = new Hatch();
                    hatch.SetPropertiesFrom(BaseEntity);
                    var hatchLoop = new HatchLoop(HatchLoopTypes.Default | HatchLoopTypes.Polyline);

                    // Three vertices with bulge 1 trace two semicircles, left to right and back.
                    // Together they close a full circle of markerRadius around the leader start,
                    // in the plane's 2D coordinates.
                    hatchLoop.Polyline.Add(new BulgeVertex((leaderStart - baseCS.Xaxis * markerRadius).Convert2d(BaseEntity.GetPlane()), 1));
                    hatchLoop.Polyline.Add(new BulgeVertex((leaderStart + baseCS.Xaxis * markerRadius).Convert2d(BaseEntity.GetPlane()), 1));
                    hatchLoop.Polyline.Add(new BulgeVertex((leaderStart - baseCS.Xaxis * markerRadius).Convert2d(BaseEntity.GetPlane()), 1));

                    hatch.AppendLoop(hatchLoop);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID"); 
                    hatch.SetPropertiesFrom(BaseEntity);
                    // The loop was built in the plane's 2D coordinates, so the hatch is carried
                    // into world space by the plane's coordinate system. This happens before
                    // EvaluateHatch computes its fill.
                    hatch.TransformBy(Telrarex.Helpers.Geo.CSToWorld(baseCS.Origin, baseCS.Xaxis, baseCS.Yaxis));

                    hatch.EvaluateHatch(true);

                    entitySet.Add(hatch);

                    Line l1 = null;
                    if (BorderType == LevelMarkOnPlanBorderType.Box)
                    {
                        l1 = new Line(leaderStart, GetClosest(leaderStart, bp, v1, v2, v3));
                    }
                    else
                    {
                        l1 = new Line(leaderStart, GetClosest(leaderStart, bp, bp, v1, v1));
                    }
                    l1.SetPropertiesFrom(BaseEntity);
                    entitySet.Add(l1);
                }

            }
        }
    #endregion public_members
}
}
