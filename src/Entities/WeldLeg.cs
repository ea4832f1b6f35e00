using System;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Telrarex.Properties;

namespace Telrarex.Entities
{
    /// <summary>
    /// Wrapper for the Weld Leg entity
    /// </summary>
    public class WeldLeg : ExactWrapper<Polyline>, IWeldLeg, IMoniker
    {
        /// <summary>
        /// Initializes a new instance of the WeldLeg Class
        /// </summary>
        /// <param name="acadEnt">underlying entity</param>
        public WeldLeg(Entity acadEnt)
            : base(acadEnt)
        {
        }

        /// <summary>
        /// Initializes a new instance of the WeldLeg Class
        /// </summary>
        /// <param name="acadEnt">underlying entity</param>
        /// <param name="overrule">instance of the overruling object</param>
        public WeldLeg(Entity acadEnt, Overrule overrule)
            : base(acadEnt, overrule)
        {
        }

        /// <summary>
        /// Gets theentity name
        /// </summary>
        public override string EntityName
        {
            get { return Resources.WeldLeg; }
        }

        /// <summary>
        /// Length of the leg
        /// </summary>
        [XProperty(XPropTypeCode.Real, 5.0)]
        public double LegLength
        {
            get
            {
                OnProperty();
                return _legLength;
            }
            
            set
            {
                OnProperty();
                _legLength = value;
            }
        }

        private double _legLength;

        /// <summary>
        /// Get the scaled length of the leg
        /// </summary>
        private double ScaledLegLength
        {
            get
            {
                // Drawing and grips use this value; the public LegLength keeps the unscaled
                // setting.
                OnProperty();
                return _legLength * _overallScale;
            }
        }
        
        /// <summary>
        /// GetClassID
        /// </summary>
        /// <returns>Class ID as Guid</returns>
        public override Guid GetClassID()
        {
            return new Guid("498D70B3-BB6E-4ae7-9978-99ADA1C73CA2");
        }

        /// <summary>
        /// WorldDraw
        /// </summary>
        /// <param name="wd">WorldDraw instance</param>
        /// <returns>always true</returns>
        public override bool WorldDraw(WorldDraw wd)
        {
            using (var entSet = new DBObjectCollection())
            {
                // Every exploded piece is drawn under selection marker 1 and disposed once drawn.
                wd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
                Explode(entSet);

                foreach (Drawable drawable in entSet)
                {
                    drawable.WorldDraw(wd);
                    drawable.Dispose();
                }
            }
            
            return true;
        }

        /// <summary>
        /// Explode the entity
        /// </summary>
        /// <param name="entitySet">Set to write the exploded entity in</param>
        public override void Explode(DBObjectCollection entitySet)
        {
            if (BaseEntity.NumberOfVertices == 0)
            {
                return;
            }

            using (Polyline geomPoly = GetGeometry())
            {
                // The rebuilt triangle becomes the boundary of a solid hatch; an empty polyline
                // has already produced nothing.
                var hatchLoop = new HatchLoop(HatchLoopTypes.Polyline);
                PolylineHelper.ConstructBulgeVertexCollectionFromPolyline(geomPoly, hatchLoop.Polyline);
                PolylineHelper.DrawSolidHatchInArea(geomPoly, entitySet, hatchLoop);
            }
        }

        /// <summary>
        /// Get Grip points of the entity
        /// </summary>
        /// <param name="grips">Collection of grip points to hold the grip points (write only)</param>
        /// <param name="curViewUnitSize">unit size of current view</param>
        /// <param name="gripSize">size of the grip</param>
        /// <param name="curViewDir">current viewing direction</param>
        /// <param name="bitFlags">determines the behavior for grip point cycling</param>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize,
                                           Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            // Grips are offered only for the three-vertex triangle that GetGeometry expects; any
            // other shape gets none.
            if (BaseEntity.NumberOfVertices != 3)
            {
                return;
            }

            using (var basePoly = GetGeometry())
            {
                for (int i = 0; i < basePoly.NumberOfVertices; i++)
                {
                    var grip = new TelrarexGripData();
                    grip.GripPoint = basePoly.GetPoint3dAt(i);
                    grip.Id = i;
                    grips.Add(grip);
                }
            }
        }

        /// <summary>
        /// Move the grip points
        /// </summary>
        /// <param name="grips">Collection of grip points</param>
        /// <param name="offset">Move offset</param>
        /// <param name="bitFlags">Determines the behavior for grip point dragging</param>
        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            using (var geomPoly = GetGeometry())
            {
                foreach (GripData grip in grips)
                {
                    if (grip is TelrarexGripData)
                    {
                        var gripData = grip as TelrarexGripData;
                        if (!offset.IsZeroLength())
                        {
                            Point3d basePoint = geomPoly.StartPoint;
                            Point3d firstEndPoint = geomPoly.GetPoint3dAt(1);
                            Point3d secondEndPoint = geomPoly.GetPoint3dAt(2);
                            
                            switch (gripData.Id)
                            {
                                // Grip 0 moves the whole triangle. The stored vertices are
                                // replaced by the rebuilt points plus the offset, so they also
                                // snap to the leg length.
                                case 0:
                                    for (int i = 0; i < BaseEntity.NumberOfVertices; i++)
                                    {
                                        Point3d point3d = geomPoly.GetPoint3dAt(i) + offset;
                                        BaseEntity.SetPointAt(i, BaseEntity.Convert3dPoint(point3d));
                                    }

                                    break;
                                case 1:
                                    var newFirstEndPoint = firstEndPoint + offset;
                                    
                                    // A leg end dropped on the base point or on the other leg end
                                    // would leave a zero-length or degenerate leg, so that drag is
                                    // ignored.
                                    if (newFirstEndPoint.IsEqualTo(basePoint) || newFirstEndPoint.IsEqualTo(secondEndPoint))
                                    {
                                        break;
                                    }

                                    var distBpOldSecondEPVector = secondEndPoint - basePoint;
                                    distBpOldSecondEPVector = distBpOldSecondEPVector/distBpOldSecondEPVector.Length;
                                    // The other leg keeps its direction but takes the dragged
                                    // length, so both legs stay equal.
                                    double newLength = (newFirstEndPoint - basePoint).Length;
                                    var newSecondEndPoint = basePoint + distBpOldSecondEPVector*newLength;

                                    BaseEntity.SetPointAt(1, BaseEntity.Convert3dPoint(newFirstEndPoint));
                                    BaseEntity.SetPointAt(2, BaseEntity.Convert3dPoint(newSecondEndPoint));
                                    // LegLength is stored unscaled. For example, an overall scale
                                    // of 2 and a dragged length of 10 store LegLength 5.
                                    LegLength = newLength/OverallScale;
                                    SaveXProp();
                                    break;
                                case 2:
                                    var newSecondEndPoint2 = secondEndPoint + offset;

                                    if (newSecondEndPoint2.IsEqualTo(basePoint) || newSecondEndPoint2.IsEqualTo(firstEndPoint))
                                    {
                                        break;
                                    }

                                    var distBpOldFirstEPVector = firstEndPoint - basePoint;
                                    distBpOldFirstEPVector = distBpOldFirstEPVector/distBpOldFirstEPVector.Length;
                                    // Same rule mirrored: the dragged second leg sets the length,
                                    // and the first leg keeps its direction.
                                    double newLength2 = (newSecondEndPoint2 - basePoint).Length;
                                    var newFirstEndPoint2 = basePoint + distBpOldFirstEPVector*newLength2;

                                    BaseEntity.SetPointAt(1, BaseEntity.Convert3dPoint(newFirstEndPoint2));
                                    BaseEntity.SetPointAt(2, BaseEntity.Convert3dPoint(newSecondEndPoint2));
                                    LegLength = newLength2/OverallScale;
                                    SaveXProp();
                                    break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Transform the entity
        /// </summary>
        /// <param name="transform">3D transformation matrix</param>
        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            
            using (var geomPoly = GetGeometry())
            {
                // Writing the rebuilt leg ends back keeps the stored vertices at the length
                // derived from LegLength, whatever distance from the base the transform gave them.
                BaseEntity.SetPointAt(1, geomPoly.GetPoint2dAt(1));
                BaseEntity.SetPointAt(2, geomPoly.GetPoint2dAt(2));
            }
        }

        /// <summary>
        /// Gets the geometric representation of the entity
        /// </summary>
        /// <returns>Geometric representation of the entity</returns>
        private Polyline GetGeometry()
        {
            // Only the directions from vertex 0 to vertices 1 and 2 are taken from the stored
            // polyline. Both legs are rebuilt at ScaledLegLength, so they always come out equal.
            // At least three vertices are needed, and the caller owns and disposes the returned
            // polyline.
            var geomPoly = BaseEntity.ConstructPolylineFromBasePolyline();
            geomPoly.SetPropertiesFrom(BaseEntity);

            Point3d point3d1 = geomPoly.StartPoint;
            Point3d point3d2 = geomPoly.GetPoint3dAt(1);
            Point3d point3d3 = geomPoly.GetPoint3dAt(2);

            Vector3d firstLegDir = (point3d2 - point3d1).GetNormal();
            Vector3d secondLegDir = (point3d3 - point3d1).GetNormal();

            Point3d newPoint2 = point3d1 + firstLegDir*ScaledLegLength;
            Point3d newPoint3 = point3d1 + secondLegDir*ScaledLegLength;
            
            geomPoly.SetPointAt(1, geomPoly.Convert3dPoint(newPoint2));
            geomPoly.SetPointAt(2, geomPoly.Convert3dPoint(newPoint3));

            return geomPoly;
        }

        /// <summary>
        /// Create a Polyline for Weld Leg based on 2 line segments.
        /// The resulting poly line is always aligned to the XY-Plane ;
        /// The points for creating the polyLine, two points are calculated on either line-segment.
        /// based on the initially selected Weld Leg point.
        /// </summary>
        /// <param name="lineSegment1">line Segment 1</param>
        /// <param name="lineSegment2">line Segment 2</param>
        /// <param name="pickedPoint1">Picked Point for Line Segment 1</param>
        /// <param name="pickedPoint2">Picked Point for Line Segment 2</param>
        /// <returns>The polyline, or null if the segments do not intersect in exactly one point</returns>
        internal static Polyline CreatePolylineForWeldLeg(Line lineSegment1, Line lineSegment2, Point3d pickedPoint1, Point3d pickedPoint2)
        {
            var polyLine = new Polyline();
            var line1 = new Line3d(lineSegment1.StartPoint, lineSegment1.EndPoint);
            var line2 = new Line3d(lineSegment2.StartPoint, lineSegment2.EndPoint);
            Point3d[] intersectPoint = line1.IntersectWith(line2);
            
            // Parallel or coincident lines give no single intersection, so no polyline is made.
            if ((intersectPoint == null) || (intersectPoint.Length != 1))
            {
                return null;
            }

            Point3d foundIntersectPoint = intersectPoint[0];
            // The plane passes through the corner with its normal across both lines, and the
            // vertices are added in its 2D coordinates.
            var plane = new Plane(foundIntersectPoint, line1.Direction.CrossProduct(line2.Direction));
            PolylineHelper.AddPointToPolyline(polyLine, foundIntersectPoint.Convert2d(plane), 0.0);
            
            int factor1 = 1;
            // If the picked point is nearer the segment start than the corner is, the leg runs
            // from the corner toward the start. For example, with the start at 0, the corner at 10
            // and a pick at 4, factor1 is -1.
            if (pickedPoint1.DistanceTo(lineSegment1.StartPoint) < foundIntersectPoint.DistanceTo(lineSegment1.StartPoint))
            {
                // picked point was located on lineSegment Startpoint side
                factor1 = -1;
            }

            // Line3d.Direction is a unit vector, so each leg starts 5.0 long, the same as the
            // LegLength default.
            Point3d polyPoint1 = foundIntersectPoint + line1.Direction*factor1*5.0;
            PolylineHelper.AddPointToPolyline(polyLine, polyPoint1.Convert2d(plane), 0.0);

            int factor2 = 1;
            if (pickedPoint2.DistanceTo(lineSegment2.StartPoint) < foundIntersectPoint.DistanceTo(lineSegment2.StartPoint))
            {
                // picked point was located on lineSegment Startpoint side
                factor2 = -1;
            }

            Point3d polyPoint2 = foundIntersectPoint + line2.Direction*factor2*5.0;
            PolylineHelper.AddPointToPolyline(polyLine, polyPoint2.Convert2d(plane), 0.0);

            // Closing adds the third side between the two leg ends. The vertices were given in
            // plane coordinates, and PlaneToWorld maps them onto the plane of the two lines in
            // world space.
            polyLine.Closed = true;

            // Transform the polyLine to be aligned to XY-Plane
            polyLine.TransformBy(Matrix3d.PlaneToWorld(plane));
            return polyLine;
        }
    }
}
