/*
 * Static helpers for lightweight AutoCAD polylines. They convert points between world space and a
 * polyline's plane, measure and walk segments, derive bulges and normals, and build offset
 * outlines and hatches. The main path is DrawOffsetForm and DrawReverseOffsetForm, which walk the
 * line and arc segments found by GetSegment and GetPrevSegment. For each pair of neighbouring
 * segments they ask GetOffsetSegment where the two offset curves meet, fall back to
 * ConstructRounding when they do not, and append vertices to a BulgeVertexCollection the caller
 * owns. Each loop vertex carries the bulge of the segment leaving it, and bulge signs follow
 * IsArcClockwise: +1 for a negative (clockwise) bulge, -1 for a positive one, 0 for a straight
 * segment. The collected loop can become a Polyline, and DrawHatchInArea and DrawSolidHatchInArea
 * add Hatch objects to a caller-supplied DBObjectCollection rather than to a database.
 */
using System;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Acad = Autodesk.AutoCAD.Runtime;

namespace Telrarex.Helpers
{
    /// <summary>
    /// Holds no state; every member is static, and the ones taking "this Polyline" can also be
    /// called as extension methods.
    /// </summary>
    static class PolylineHelper
    {
        /// <summary>
        /// Shifts the point by the vector from the world origin to the origin of the polyline
        /// plane's coordinate system, then expresses the shifted point in that plane's 2D
        /// coordinates.
        /// </summary>
        public static Point2d Convert3dPoint(this Polyline pline, Point3d point)
        {
            Autodesk.AutoCAD.Geometry.Plane plane = pline.GetPlane();
            Point3d pointOnPlane = plane.GetCoordinateSystem().Origin;
            var vector = pointOnPlane - new Point3d();
            return (point + vector).Convert2d(plane);
        }

        /// <summary>
        /// Same computation as the Polyline overload, for a caller that already holds the plane.
        /// </summary>
        public static Point2d Convert3dPoint(Autodesk.AutoCAD.Geometry.Plane plane, Point3d point)
        {
            Point3d pointOnPlane = plane.GetCoordinateSystem().Origin;
            var vector = pointOnPlane - new Point3d();
            return (point + vector).Convert2d(plane);
        }

        /// <summary>
        /// Builds the world point as world origin + X·Xaxis + Y·Yaxis of the polyline plane,
        /// without adding the plane origin, so with world X and Y axes the point (2,3) becomes
        /// (2,3,0) whatever the plane's elevation.
        /// </summary>
        public static Point3d Convert2dPoint(Polyline pline, Point2d point)
        {
            var cs = pline.GetPlane().GetCoordinateSystem();
            return new Point3d() + point.X * cs.Xaxis + point.Y * cs.Yaxis;
        }

        /// <summary>
        /// Places the 2D point on srcPlane, then projects it along srcPlane's normal onto dstPlane.
        /// </summary>
        public static Point3d Convert2dPointToPlane(Point2d point, Plane srcPlane, Plane dstPlane)
        {
            var point3d = new Point3d(srcPlane, point);
            var line = new Line3d(point3d, srcPlane.Normal);
            var intPs = line.IntersectWith(dstPlane);
            // When the normal line does not cross dstPlane in exactly one point (for example when
            // dstPlane is parallel to that normal), the point stays on srcPlane.
            if (intPs == null || intPs.Length != 1)
            {
                return point3d;
            }
            else
            {
                return intPs[0];
            }
        }

        /// <summary>
        /// Wraps Polyline.GetDistAtPoint so a throwing call yields a number instead: the full
        /// length if the point equals the polyline's end point, otherwise 0.
        /// </summary>
        public static double GetDistAtPoint(Polyline pline, Point3d point)
        {
            try
            {
                return pline.GetDistAtPoint(point);
            }
            catch (System.Exception)
            {
                if (point.IsEqualTo(pline.EndPoint))
                {
                    return pline.Length;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Sums the lengths of segments 0 to segmNum-1, so segmNum 0 gives 0 and segmNum 2 gives
        /// the length up to vertex 2. The offset drawers use it as the distance along the base
        /// polyline where segment segmNum starts.
        /// </summary>
        public static double GetLengthOfSegments(Polyline pline, int segmNum)
        {
            double length = 0;
            // Segments that are neither lines nor arcs (coincident or empty ones) add nothing.
            for (int i = 0; i < segmNum; i++)
            {
                SegmentType segmType = pline.GetSegmentType(i);
                if (segmType == SegmentType.Line)
                {
                    length += pline.GetLineSegment2dAt(i).Length;
                }
                else if (segmType == SegmentType.Arc)
                {
                    CircularArc2d arc = pline.GetArcSegment2dAt(i);
                    length += arc.GetLength(arc.StartAngle, arc.EndAngle);
                }
            }
            return length;
        }

        /// <summary>
        /// Appends the vertex after the current last one with zero start and end width; the bulge
        /// describes the segment that will leave this vertex.
        /// </summary>
        public static void AddPointToPolyline(this Polyline pline, Point2d point, double bulge = 0)
        {
            pline.AddVertexAt(pline.NumberOfVertices, point, bulge, 0, 0);
        }

        /// <summary>
        /// Each loop vertex is lifted to 3D through Convert2dPoint, then read back in the base
        /// polyline's plane coordinates with its bulge kept. The result is moved by PlaneToWorld
        /// and returned unclosed and outside any database, so the caller owns it.
        /// </summary>
        public static Polyline ConstructPolylineFromBulgeVertexCollection(Polyline basePolyline, BulgeVertexCollection loop)
        {
            Polyline pline = new Polyline(loop.Count);

            foreach (BulgeVertex vertex in loop)
            {
                Point3d vertex3d = Convert2dPoint(basePolyline, vertex.Vertex);
                Point2d point2d = vertex3d.Convert2d(basePolyline.GetPlane());
                AddPointToPolyline(pline, point2d, vertex.Bulge);
            }

            // The vertices were added in plane coordinates, so this transform places them in world
            // space on the base polyline's plane.
            pline.TransformBy(Matrix3d.PlaneToWorld(basePolyline.GetPlane()));

            return pline;
        }

        /// <summary>
        /// Appends to whatever the collection already holds, so the caller passes an empty
        /// collection for a fresh loop.
        /// </summary>
        public static void ConstructBulgeVertexCollectionFromPolyline(Polyline pline, BulgeVertexCollection loop)
        {
            for (int i = 0; i < pline.NumberOfVertices; i++)
            {
                loop.Add(new BulgeVertex(pline.GetPoint2dAt(i), pline.GetBulgeAt(i)));
            }
            // The collection has no closed flag, so a closed polyline gets its first vertex
            // repeated with zero bulge, which makes the closing segment explicit.
            if (pline.Closed)
            {
                loop.Add(new BulgeVertex(pline.GetPoint2dAt(0), 0));
            }
        }

        /// <summary>
        /// Copies vertices (in the base plane's 2D coordinates) and bulges into a new polyline
        /// outside any database, with zero widths, then moves it into the base plane and copies the
        /// Closed flag.
        /// </summary>
        public static Polyline ConstructPolylineFromBasePolyline(this Polyline basePolyline)
        {
            Polyline pline = new Polyline(basePolyline.NumberOfVertices);
            Plane plane = basePolyline.GetPlane();

            for (int i = 0; i < basePolyline.NumberOfVertices; i++)
            {
                AddPointToPolyline(pline, basePolyline.GetPoint3dAt(i).Convert2d(plane), basePolyline.GetBulgeAt(i));
            }

            // Closed is set after the transform; the vertex list already holds every vertex, so
            // setting it only adds the closing segment.
            pline.TransformBy(Matrix3d.PlaneToWorld(plane));
            pline.Closed = basePolyline.Closed;

            return pline;
        }

        /// <summary>
        /// Builds a patterned hatch over the loop in the polyline's plane, with the polyline's
        /// layer and other common properties, and adds it to entitySet only if every step succeeds.
        /// </summary>
        public static void DrawHatchInArea(Polyline pline, DBObjectCollection entitySet,
            HatchLoop loop,
            string hatchPattern, double step, double angle)
        {
            Hatch hatch = new Hatch();
            // Orients the empty hatch to the polyline's plane before the loop is appended, so the
            // loop's 2D points are placed in that plane.
            hatch.TransformBy(Matrix3d.PlaneToWorld(pline.GetPlane()));
            hatch.SetDatabaseDefaults();
            hatch.SetPropertiesFrom(pline);
            bool badPattern = false;
            // First attempt sets scale and angle before the pattern; any exception here is only
            // recorded.
            try
            {
                hatch.PatternScale = step;
                hatch.PatternAngle = angle;
                hatch.SetHatchPattern(HatchPatternType.PreDefined, hatchPattern);
            }
            catch
            {
                badPattern = true;
            }
            // On a recorded failure the same three settings are retried with the pattern first. A
            // second failure, or one in appending or evaluating the loop, ends the method silently
            // with nothing added.
            try
            {
                if (badPattern)
                {
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, hatchPattern);
                    hatch.PatternScale = step;
                    hatch.PatternAngle = angle;
                }
                hatch.AppendLoop(loop);
                hatch.EvaluateHatch(true);
                entitySet.Add(hatch);
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Same as DrawHatchInArea with the SOLID pattern and no scale or angle.
        /// </summary>
        public static void DrawSolidHatchInArea(Polyline pline, DBObjectCollection entitySet, HatchLoop loop)
        {
            Hatch hatch = new Hatch();
            hatch.TransformBy(Matrix3d.PlaneToWorld(pline.GetPlane()));
            hatch.SetDatabaseDefaults();
            hatch.SetPropertiesFrom(pline);
            // This call is outside the try, so an exception from it reaches the caller; only loop
            // and evaluation failures are swallowed.
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");

            try
            {
                hatch.AppendLoop(loop);
                hatch.EvaluateHatch(true);
                entitySet.Add(hatch);
            }
            catch (System.Exception)
            {
                return;
            }
        }

        /// <summary>
        /// A closed polyline has one segment per vertex, counting the closing one; an open one has
        /// one fewer. With 4 vertices that is 4 closed and 3 open, and an open polyline with no
        /// vertices gives -1.
        /// </summary>
        public static int GetSegmentsNumber(Polyline pline)
        {
            if (pline.Closed)
            {
                return pline.NumberOfVertices;
            }
            else
            {
                return pline.NumberOfVertices - 1;
            }
        }

        /// <summary>
        /// Returns the end of the last segment, which is vertex 0 when the closing segment is
        /// counted.
        /// </summary>
        public static Point2d GetEndVertex(Polyline pline)
        {
            if (pline.Closed)
            {
                return pline.GetPoint2dAt(0);
            }
            else
            {
                return pline.GetPoint2dAt(pline.NumberOfVertices - 1);
            }
        }

        /// <summary>
        /// Returns a new polyline-type hatch loop that walks the polyline backwards. Each bulge is
        /// negated and taken from the segment that ends at the vertex rather than the one that
        /// starts there.
        /// </summary>
        public static HatchLoop AddReversePolylineToHatchLoop(Polyline pline)
        {
            HatchLoop tempHatchLoop = new HatchLoop(HatchLoopTypes.Polyline);

            int segmNum = GetSegmentsNumber(pline);
            // Worked example for an open polyline v0,v1,v2 with bulges b0,b1: segmNum is 2, so the
            // loop becomes (v2,-b1), (v1,-b0), (v0,0). For a closed one it starts at v0 with minus
            // the closing bulge.
            tempHatchLoop.Polyline.Add(new BulgeVertex(GetEndVertex(pline), -pline.GetBulgeAt(segmNum - 1)));
            for (int i = segmNum - 1; i >= 1; i--)
            {
                // The segment from vertex i-1 to i is traversed from i to i-1 here, so it keeps
                // its shape only with the sign of its bulge flipped.
                tempHatchLoop.Polyline.Add(new BulgeVertex(pline.GetPoint2dAt(i), -pline.GetBulgeAt(i - 1)));
            }
            tempHatchLoop.Polyline.Add(new BulgeVertex(pline.GetPoint2dAt(0), 0));

            return tempHatchLoop;
        }

        /// <summary>
        /// Scans forward from startIndex for the first line or arc segment and returns its index
        /// with the segment. Other segment types are skipped.
        /// </summary>
        public static int GetSegment(Polyline pline, int startIndex, out Curve2d segment)
        {
            segment = null;
            while (startIndex < GetSegmentsNumber(pline))
            {
                SegmentType segmType = pline.GetSegmentType(startIndex);
                if (segmType == SegmentType.Line)
                {
                    segment = pline.GetLineSegment2dAt(startIndex);
                    return startIndex;
                }
                else if (segmType == SegmentType.Arc)
                {
                    segment = pline.GetArcSegment2dAt(startIndex);
                    return startIndex;
                }
                startIndex++;
            }
            // No drawable segment found: the index is at least GetSegmentsNumber and segment is
            // null, which callers test with ">= numberOfSegments".
            return startIndex;
        }

        /// <summary>
        /// Starts the backward scan at the last segment index, including the closing segment of a
        /// closed polyline.
        /// </summary>
        public static int GetLastSegment(Polyline pline, out Curve2d segment)
        {
            return GetPrevSegment(pline, GetSegmentsNumber(pline) - 1, out segment);
        }

        /// <summary>
        /// Backward counterpart of GetSegment.
        /// </summary>
        private static int GetPrevSegment(Polyline pline, int startIndex, out Curve2d segment)
        {
            segment = null;
            while (startIndex >= 0)
            {
                SegmentType segmType = pline.GetSegmentType(startIndex);
                if (segmType == SegmentType.Line)
                {
                    segment = pline.GetLineSegment2dAt(startIndex);
                    return startIndex;
                }
                else if (segmType == SegmentType.Arc)
                {
                    segment = pline.GetArcSegment2dAt(startIndex);
                    return startIndex;
                }
                startIndex--;
            }
            // No drawable segment found: returns -1 with segment null.
            return startIndex;
        }

        /// <summary>
        /// For a line, returns the unit perpendicular of its direction. For an arc, returns the
        /// unit radius at its start point, multiplied by IsArcClockwise. An index past the last
        /// segment, or a segment of another type, gives the zero vector.
        /// </summary>
        public static Vector2d GetSegmentsOrthoVector(Polyline pline, int index)
        {
            if (index < GetSegmentsNumber(pline))
            {
                Vector2d vect;
                SegmentType segmType = pline.GetSegmentType(index);
                if (segmType == SegmentType.Line)
                {
                    LineSegment2d line = pline.GetLineSegment2dAt(index);
                    vect = line.Direction.GetPerpendicularVector();
                    return vect;
                }
                else if (segmType == SegmentType.Arc)
                {
                    CircularArc2d arc = pline.GetArcSegment2dAt(index);
                    vect = arc.StartPoint - arc.Center;
                    // The sign turns the radius outward for a clockwise arc (bulge < 0) and toward
                    // the centre for a counterclockwise one; GetOffsetCurve uses the same sign to
                    // grow or shrink the radius.
                    vect = vect / vect.Length * (double)IsArcClockwise(pline, index);
                    return vect;
                }
            }
            return new Vector2d();
        }

        /// <summary>
        /// 3D counterpart of GetSegmentsOrthoVector, taken at a given point. The point is used only
        /// for arcs, where the radius is measured through it.
        /// </summary>
        public static Vector3d GetOrthoAtPoint(Polyline pline, int index, Point3d point)
        {
            if (index < GetSegmentsNumber(pline))
            {
                Vector3d vect;
                SegmentType segmType = pline.GetSegmentType(index);
                if (segmType == SegmentType.Line)
                {
                    LineSegment3d line = pline.GetLineSegmentAt(index);
                    // Normal × direction is the direction turned a quarter turn about the polyline
                    // normal, normalised.
                    vect = pline.Normal.CrossProduct(line.Direction).GetNormal();
                    return vect;
                }
                else if (segmType == SegmentType.Arc)
                {
                    CircularArc3d arc = pline.GetArcSegmentAt(index);
                    vect = point - arc.Center;
                    // Same sign rule as the 2D version: outward for clockwise arcs, inward for
                    // counterclockwise ones.
                    vect = vect.GetNormal() * (double)IsArcClockwise(pline, index);
                    return vect;
                }
            }
            return new Vector3d();
        }

        /// <summary>
        /// Works on a bare curve, so the arc's own IsClockWise flag supplies the sign instead of a
        /// polyline bulge. isStart picks whether the radius is taken at the arc's start or end
        /// point; lines ignore it.
        /// </summary>
        public static Vector2d GetSegmentsOrthoVector(Curve2d curve, bool isStart)
        {
            Vector2d vect;
            if (curve is LineSegment2d)
            {
                var line = curve as LineSegment2d;
                vect = line.Direction.GetPerpendicularVector();
                return vect;
            }
            else if (curve is CircularArc2d)
            {
                var arc = curve as CircularArc2d;
                if (isStart)
                {
                    vect = arc.StartPoint - arc.Center;
                }
                else
                {
                    vect = arc.EndPoint - arc.Center;
                }
                // Clockwise gives +1 and counterclockwise -1, matching the values IsArcClockwise
                // returns for bulges.
                vect = vect / vect.Length * (arc.IsClockWise ? 1 : -1);
                return vect;
            }
            return new Vector2d();
        }

        /// <summary>
        /// Returns a Line for the picked spot: a Line entity is returned as the same object, while
        /// a polyline yields a new Line that is not in the database. Arc segments and other entity
        /// types give null.
        /// </summary>
        public static Line GetLineSegmentAtPickedPoint(Transaction tr, DBObject entity, Point3d pickedPoint)
        {
            if (entity is Line)
            {
                return entity as Line;
            }
            else if (entity is Polyline)
            {
                var pline = entity as Polyline;
                // Null here means the picked point lies on an arc segment of the polyline.
                var ls = GetLineSegmentAtPickedPoint(pline, pickedPoint);
                if (ls == null)
                    return null;
                else
                    return new Line
                    {
                        StartPoint = ls.StartPoint,
                        EndPoint = ls.EndPoint
                    };
            }
            return null;
        }

        /// <summary>
        /// Finds the segment under the picked point by comparing its distance along the polyline
        /// with the distances of successive vertices.
        /// </summary>
        static LineSegment3d GetLineSegmentAtPickedPoint(Polyline pline, Point3d pickedPoint)
        {
            // The pick is first snapped to the polyline, so GetDistAtPoint receives a point on it.
            double pickedDist = GetDistAtPoint(pline, pline.GetClosestPointTo(pickedPoint, false));
            double currentDist = 0;
            int index = 1;
            // index is post-incremented, so when the loop stops it is one past the first vertex
            // whose distance reaches pickedDist. With vertices at 0, 10 and 25 and a pick at 12,
            // it stops with index 3.
            while (currentDist < pickedDist && index < pline.NumberOfVertices)
            {
                currentDist = GetDistAtPoint(pline, pline.GetPoint3dAt(index++));
            }
            // Subtracting 2 gives the start vertex of the segment holding the pick (3 − 2 = 1, the
            // segment from 10 to 25). For a closed polyline whose pick lies past the last vertex,
            // index equals NumberOfVertices and index-- gives the closing segment.
            if (pline.Closed && currentDist < pickedDist)
                index--;
            else
                index -= 2;
            // A pick at distance 0 never enters the loop, so index 1 − 2 = -1 is raised to segment
            // 0.
            if (index < 0)
                index = 0;
            if (pline.GetSegmentType(index) != SegmentType.Line)
                return null;
            return pline.GetLineSegmentAt(index);
        }

        /// <summary>
        /// A negative bulge (clockwise arc) gives 1, a positive one -1, and a straight segment 0,
        /// so multiplying an offset by it leaves line segments unaffected.
        /// </summary>
        public static int IsArcClockwise(Polyline pline, int index)
        {
            return -Math.Sign(pline.GetBulgeAt(index));
        }

        /// <summary>
        /// Used when the offsets of curCurve and nextCurve do not meet. It joins them with an arc
        /// of radius |offset| around their shared vertex. It returns the start point of nextCurve's
        /// offset, carrying the bulge of that rounding arc, or null if either intersection fails.
        /// </summary>
        public static BulgeVertex ConstructRounding(DBObjectCollection entitySet, BulgeVertexCollection loop,
            Curve2d curCurve, Curve2d nextCurve, ref Point2d startPoint, bool addStart, double offset, int curClockwise, int nextClockwise)
        {
            // A zero-radius circle at the shared vertex; GetOffsetCurve with clockwise 1 turns it
            // into a circle of radius |0 + offset| = |offset| around the corner.
            CircularArc2d arcBetweenSegm = new CircularArc2d(curCurve.EndPoint, 0);
            // End of curCurve's offset, where it meets the rounding circle; its bulge describes
            // the offset of curCurve from startPoint.
            BulgeVertex firstOffsetVertex = GetOffsetSegment(curCurve, arcBetweenSegm, startPoint, offset, curClockwise, 1);
            if (firstOffsetVertex == null)
                return firstOffsetVertex;
            // With addStart the offset of curCurve is appended here. If the second intersection
            // below then fails, that vertex stays in the loop and startPoint has already moved.
            if (addStart)
                loop.Add(new BulgeVertex(startPoint, firstOffsetVertex.Bulge));
            // startPoint is passed by ref, so the caller sees the rounding arc's start after this.
            startPoint = firstOffsetVertex.Vertex;
            // Start of nextCurve's offset on the rounding circle; its bulge is replaced below.
            BulgeVertex secondOffsetVertex = GetOffsetSegment(arcBetweenSegm, nextCurve, startPoint, offset, 1, nextClockwise);
            if (secondOffsetVertex == null)
                return secondOffsetVertex;
            Point2d endPoint = secondOffsetVertex.Vertex;
            Vector2d start = (startPoint - arcBetweenSegm.Center);
            Vector2d end = (endPoint - arcBetweenSegm.Center);
            // Radii pointing the same way mean the two points coincide, so the rounding arc has
            // zero sweep.
            if (start.IsCodirectionalTo(end))
            {
                secondOffsetVertex.Bulge = 0;
            }
            else
            {
                double angle = start.GetAngleTo(end);
                // A quarter turn of curCurve's normal at its end. The sign of its cross product
                // with the start radius decides whether the rounding arc turns counterclockwise
                // (+1) or clockwise (-1).
                Vector2d nextSegmOrt = -PolylineHelper.GetSegmentsOrthoVector(curCurve, false).GetPerpendicularVector();
                double crossProd = start.X * nextSegmOrt.Y - start.Y * nextSegmOrt.X;
                int roundingVertexClock = 1;
                if (crossProd < 0)
                {
                    roundingVertexClock = -1;
                }
                crossProd = start.X * end.Y - start.Y * end.X;
                // When the end radius lies on the opposite side of the start radius from that
                // turning sense, the sweep is the reflex angle 2π − angle.
                if (crossProd * roundingVertexClock < 0)
                {
                    angle = 2 * Math.PI - angle;
                }
                // Bulge is tan(sweep/4) with the turning sign, so a quarter-turn corner gives
                // tan(π/8) ≈ 0.414.
                secondOffsetVertex.Bulge = Math.Tan(angle / 4) * roundingVertexClock;
            }
            return secondOffsetVertex;
        }

        /// <summary>
        /// Returns the bulge of an arc that leaves vertexNo tangent to the incoming direction and
        /// passes through newPoint. When IsArc is false it returns 0.
        /// </summary>
        public static double GetBulgeToPoint(Polyline pline, int vertexNo, Point3d newPoint, bool IsArc)
        {
            if (IsArc)
            {
                Point3d startPoint;
                Vector3d tangVector;
                if (vertexNo > 0)
                {
                    startPoint = pline.GetPoint3dAt(vertexNo);
                    // The incoming direction is the previous segment's direction at this vertex:
                    // the negated arc tangent for an arc, the segment direction for a line. Any
                    // other segment type gives 0.
                    if (pline.GetSegmentType(vertexNo - 1) == SegmentType.Arc)
                        tangVector = -pline.GetArcSegmentAt(vertexNo - 1).GetTangent(startPoint).Direction;
                    else if (pline.GetSegmentType(vertexNo - 1) == SegmentType.Line)
                        tangVector = pline.GetLineSegmentAt(vertexNo - 1).Direction;
                    else
                        return 0;
                }
                else
                {
                    // The first vertex has no incoming segment, so the plane's X axis stands in as
                    // the tangent.
                    startPoint = pline.StartPoint;
                    tangVector = pline.GetPlane().GetCoordinateSystem().Xaxis;
                }

                Vector3d segmVector = newPoint - startPoint;

                // A target straight behind the tangent cannot be reached by a tangent arc, so NaN
                // is returned.
                if ((-segmVector).IsCodirectionalTo(tangVector))
                    return double.NaN;

                // θ is the tangent–chord angle, and an arc's included angle is 2θ. A target
                // straight ahead has θ = 0 and gives bulge 0.
                double angleBetween = tangVector.GetAngleTo(segmVector);

                Vector3d dopVector = segmVector.CrossProduct(tangVector);
                double arcClockVectorMultiplier = 1;
                // Chord × tangent pointing along the polyline normal marks the turning sense that
                // gets a negative bulge.
                if (dopVector.IsCodirectionalTo(pline.Normal))
                {
                    arcClockVectorMultiplier = -1;
                }

                bool flipped = false;
                // For θ above 90° the angle is folded before doubling and unfolded after. With θ =
                // 120° it becomes 60°, then 120°, then 240°, giving tan(60°) ≈ 1.732.
                if (angleBetween > Math.PI / 2)
                {
                    angleBetween = Math.PI - angleBetween;
                    flipped = true;
                }

                angleBetween = 2 * angleBetween;

                if (flipped)
                    angleBetween = 2 * Math.PI - angleBetween;

                // With θ = 30° the included angle is 60° and the bulge is ±tan(15°) ≈ 0.268.
                return arcClockVectorMultiplier * Math.Tan(angleBetween / 4);
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Bulge of an arc swept from startVector to endVector about normal, in the sense given by
        /// isClockwise (1, -1, or 0 for a zero result).
        /// </summary>
        public static double GetBulge(Vector3d startVector, Vector3d endVector, Vector3d normal, int isClockwise)
        {
            if (startVector.IsCodirectionalTo(endVector))
            {
                return 0;
            }

            double angle = startVector.GetAngleTo(endVector);
            Vector3d dopVector = startVector.CrossProduct(endVector);
            int planarMultiplier = 1;
            // planarMultiplier is -1 when start × end is codirectional with the normal, otherwise
            // +1.
            if (dopVector.IsCodirectionalTo(normal))
            {
                planarMultiplier = -1;
            }
            // When planarMultiplier and isClockwise have the same sign, the reflex angle 2π −
            // angle is used as the sweep.
            if (planarMultiplier * isClockwise > 0)
            {
                angle = 2 * Math.PI - angle;
            }

            // The leading minus makes isClockwise 1 give a negative bulge, matching
            // IsArcClockwise.
            return -isClockwise * Math.Tan(angle / 4);
        }

        /// <summary>
        /// 2D version. Example: start (1,0), end (0,1), isClockwise -1: the cross product is 1, so
        /// the product is -1 and the angle stays π/2, giving bulge tan(π/8) ≈ 0.414. With
        /// isClockwise 1 the sweep becomes 3π/2 and the bulge −tan(3π/8) ≈ −2.414.
        /// </summary>
        public static double GetBulge(Vector2d startVector, Vector2d endVector, int isClockwise)
        {
            if (startVector.IsCodirectionalTo(endVector))
            {
                return 0;
            }

            double angle = startVector.GetAngleTo(endVector);
            double crossProd = startVector.X * endVector.Y - startVector.Y * endVector.X;
            // A positive cross product means end is counterclockwise from start; asking for a
            // clockwise sweep in that case needs the long way round.
            if (isClockwise * crossProd > 0)
            {
                angle = 2 * Math.PI - angle;
            }

            // Identical vectors return 0 early, and isClockwise 0 also yields 0.
            return -isClockwise * Math.Tan(angle / 4);
        }

        /// <summary>
        /// Returns the end vertex of segment's offset copy, meaning the point where it meets
        /// nextSegment's offset. The bulge describes the offset path from startPoint to that
        /// vertex: 0 for a line, derived through GetBulge for an arc. Null means the offset curves
        /// have no usable intersection.
        /// </summary>
        public static BulgeVertex GetOffsetSegment(Curve2d segment, Curve2d nextSegment, Point2d startPoint,
            double offset, int curClockwise, int nextClockwise)
        {
            if (segment is LineSegment2d)
            {
                // Offsets are unbounded lines or full circles, so intersections beyond the
                // original segment ends are found too.
                var lineSegm = GetOffsetCurve(segment, offset, 1) as Line2d;
                if (nextSegment is LineSegment2d)
                {
                    var nextLineSegm = GetOffsetCurve(nextSegment, offset, 1) as Line2d;
                    Point2d[] linesIntersect = lineSegm.IntersectWith(nextLineSegm);
                    if (linesIntersect == null || linesIntersect.Length != 1)
                    {
                        // Parallel lines have no single intersection. When both curves compare
                        // equal, which is how the callers mark an open end, the end point shifted
                        // by offset along the perpendicular is used instead.
                        if (segment == nextSegment)
                        {
                            var vector = segment.EndPoint - segment.StartPoint;
                            Vector2d ortoVector = vector.GetPerpendicularVector();
                            ortoVector *= offset / ortoVector.Length;
                            return new BulgeVertex(segment.EndPoint + ortoVector, 0);
                        }
                        return null;
                    }
                    Point2d endPoint = linesIntersect[0];
                    return new BulgeVertex(endPoint, 0);
                }
                else if (nextSegment is CircularArc2d)
                {
                    var nextArcSegm = GetOffsetCurve(nextSegment, offset, nextClockwise) as CircularArc2d;
                    Point2d[] linesIntersect = nextArcSegm.IntersectWith(lineSegm);
                    if (linesIntersect == null || linesIntersect.Length == 0)
                        return null;
                    Point2d endPoint;
                    // A line can cut a circle twice; the hit nearer the shared vertex
                    // (segment.EndPoint) is kept.
                    if (linesIntersect.Length == 2 &&
                        linesIntersect[0].GetDistanceTo(segment.EndPoint) >
                        linesIntersect[1].GetDistanceTo(segment.EndPoint))
                    {
                        endPoint = linesIntersect[1];
                    }
                    else
                    {
                        endPoint = linesIntersect[0];
                    }
                    return new BulgeVertex(endPoint, 0);
                }
            }
            else if (segment is CircularArc2d)
            {
                var arcSegm = GetOffsetCurve(segment, offset, curClockwise) as CircularArc2d;
                if (nextSegment is LineSegment2d)
                {
                    var nextLineSegm = GetOffsetCurve(nextSegment, offset, 1) as Line2d;
                    Point2d[] linesIntersect = arcSegm.IntersectWith(nextLineSegm);
                    if (linesIntersect == null || linesIntersect.Length == 0)
                        return null;
                    Point2d endPoint;
                    // Here the shared vertex is nextSegment.StartPoint, and the nearer of two hits
                    // is kept.
                    if (linesIntersect.Length == 2 &&
                        linesIntersect[0].GetDistanceTo(nextSegment.StartPoint) >
                        linesIntersect[1].GetDistanceTo(nextSegment.StartPoint))
                    {
                        endPoint = linesIntersect[1];
                    }
                    else
                    {
                        endPoint = linesIntersect[0];
                    }
                    // The offset arc shares the original centre, so the bulge comes from the radii
                    // to startPoint and endPoint with the original arc's sense. For the
                    // closed-start call startPoint is a default point, and only the vertex is used
                    // there.
                    double bulge = GetBulge(startPoint - arcSegm.Center, endPoint - arcSegm.Center, curClockwise);
                    return new BulgeVertex(endPoint, bulge);
                }
                else if (nextSegment is CircularArc2d)
                {
                    var nextArcSegm = GetOffsetCurve(nextSegment, offset, nextClockwise) as CircularArc2d;
                    Point2d[] linesIntersect = nextArcSegm.IntersectWith(arcSegm);
                    if (linesIntersect == null || linesIntersect.Length == 0)
                    {
                        // Concentric offset circles of equal radius have no discrete intersection,
                        // which is the case when one arc is passed as both curves. The point is
                        // then taken on the offset circle in the direction of the original end
                        // point.
                        if ((nextArcSegm.Center - arcSegm.Center).IsZeroLength())
                        {
                            if (nextArcSegm.Radius - arcSegm.Radius < Tolerance.Global.EqualPoint)
                            {
                                linesIntersect = new Point2d[1];
                                Vector2d helpVect = arcSegm.Center.GetVectorTo(segment.EndPoint);
                                // The radius vector is scaled to the offset radius, and its sign
                                // is taken from the original radius plus offset·nextClockwise.
                                linesIntersect[0] = arcSegm.Center + helpVect / helpVect.Length * arcSegm.Radius * Math.Sign((segment as CircularArc2d).Radius + offset * nextClockwise);
                            }
                            else
                                return null;
                        }
                        else
                            return null;
                    }
                    Point2d endPoint;
                    if (linesIntersect.Length == 2 &&
                        linesIntersect[0].GetDistanceTo(segment.EndPoint) >
                        linesIntersect[1].GetDistanceTo(segment.EndPoint))
                    {
                        endPoint = linesIntersect[1];
                    }
                    else
                    {
                        endPoint = linesIntersect[0];
                    }
                    double bulge = GetBulge(startPoint - arcSegm.Center, endPoint - arcSegm.Center, curClockwise);
                    return new BulgeVertex(endPoint, bulge);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an unbounded offset of a line, or a full offset circle of an arc, for
        /// intersection tests.
        /// </summary>
        public static Curve2d GetOffsetCurve(Curve2d curve, double offset, int clockwise)
        {
            if (curve is LineSegment2d)
            {
                var line = curve as LineSegment2d;
                Vector2d ortoVector = line.Direction.GetPerpendicularVector();
                // Direction is a unit vector, so the line moves exactly offset along its
                // perpendicular; a negative offset moves it to the other side.
                Point2d firstPoint = line.StartPoint + ortoVector * offset;
                Point2d secondPoint = firstPoint + line.Direction;
                return new Line2d(firstPoint, secondPoint);
            }
            else if (curve is CircularArc2d)
            {
                CircularArc2d arc = curve as CircularArc2d;
                // Example: radius 5 and offset 1 give 6 for a clockwise arc (multiplier 1) and 4
                // for a counterclockwise one (-1). Abs keeps the radius valid when the offset
                // exceeds it.
                double newRad = Math.Abs(arc.Radius + offset * clockwise);
                var resArc = new CircularArc2d(arc.Center, newRad,
                    arc.StartAngle, arc.EndAngle, arc.ReferenceVector, true);
                // Widening to a full circle lets intersections outside the original arc's angle
                // range be found.
                resArc.SetAngles(0, 2 * Math.PI);
                return resArc;
            }
            // Other curve types get a default Line2d, which the callers cast and intersect like
            // any other line.
            return new Line2d();
        }

        /// <summary>
        /// Callback invoked once per drawn offset segment. It receives the start and end distances
        /// along the base polyline, the offset and the segment index, and may add entities to the
        /// same entitySet.
        /// </summary>
        public delegate void DrawOffsetFormSegment(DBObjectCollection entitySet, double startDist,
            double endDist, double offset, int segmentIndex);

        /// <summary>
        /// Walks the drawable segments from first to last and appends the offset outline to loop.
        /// For each segment it finds where the offset meets the next segment's offset and records
        /// the segment's start vertex with its bulge; the end vertex is appended after the walk.
        /// </summary>
        public static void DrawOffsetForm(DBObjectCollection entitySet, Polyline baseEntity, double offset,
            BulgeVertexCollection loop, DrawOffsetFormSegment segmentMethod = null)
        {
            // Only a placeholder until the first pass; ConstructRounding may write into it in the
            // closed case, but the loop overwrites it.
            Point2d startPoint = new Point2d();
            Point2d endPoint;
            Curve2d prevCurve, curCurve;
            int numberOfSegments = GetSegmentsNumber(baseEntity);
            int firstSegm = GetSegment(baseEntity, 0, out curCurve);
            // No line or arc segment: nothing is appended, not even the final vertex.
            if (firstSegm >= numberOfSegments)
            {
                return;
            }
            int lastSegm = GetLastSegment(baseEntity, out prevCurve);

            Vector2d segmentOrtoVector = GetSegmentsOrthoVector(baseEntity, firstSegm);

            // In a closed polyline the outline must start where the last segment's offset meets
            // the first's, so both ends of the outline coincide.
            if (baseEntity.Closed)
            {
                int lastClockwise = IsArcClockwise(baseEntity, lastSegm);
                int firstClockwise = IsArcClockwise(baseEntity, firstSegm);
                // Only startSegm.Vertex is used, so the default start point passed here does not
                // matter.
                var startSegm = GetOffsetSegment(prevCurve, curCurve, new Point2d(), offset, lastClockwise, firstClockwise);
                if (startSegm != null)
                {
                    endPoint = startSegm.Vertex;
                }
                else
                {
                    // addStart is false, so this fallback appends nothing; if rounding also fails,
                    // the plain perpendicular offset of the first start point is used.
                    var firstRounding = ConstructRounding(entitySet, loop, prevCurve,
                        curCurve, ref startPoint, false, offset, lastClockwise, firstClockwise);
                    if (firstRounding == null)
                        endPoint = curCurve.StartPoint + segmentOrtoVector * offset;
                    else
                        endPoint = firstRounding.Vertex;
                }
            }
            else
            {
                // An open outline starts at the first segment's start point moved by offset along
                // its normal.
                endPoint = curCurve.StartPoint + segmentOrtoVector * offset;
            }

            // i is advanced inside the body to the next drawable segment; curInd keeps the index
            // of the segment being drawn.
            for (int i = firstSegm; i <= lastSegm;)
            {
                startPoint = endPoint;
                prevCurve = curCurve;
                int curClockwise = IsArcClockwise(baseEntity, i);
                
                int curInd = i;
                int nextInd;

                // The last segment has no successor. An open polyline pairs it with itself, so
                // GetOffsetSegment returns its shifted end; a closed one pairs it with the first
                // segment to close the outline.
                if (i == lastSegm)
                {
                    i++;
                    if (!baseEntity.Closed)
                    {
                        curCurve = prevCurve;
                        nextInd = curInd;
                    }
                    else 
                    {
                        // i++ above already ends the loop after this pass; here only the
                        // wrap-around curve is fetched.
                        GetSegment(baseEntity, firstSegm, out curCurve);
                        nextInd = firstSegm;
                    }
                }
                else
                {
                    // Skips segments that are neither lines nor arcs.
                    i = GetSegment(baseEntity, i + 1, out curCurve);
                    nextInd = i;
                }
                // The sign for the next segment decides which way its offset circle grows when it
                // is an arc.
                int nextClockwise = IsArcClockwise(baseEntity, nextInd);

                //trying to draw offset form
                BulgeVertex offsetVertex = GetOffsetSegment(prevCurve, curCurve, startPoint, offset, curClockwise, nextClockwise);
                
                // Projection of the outline start onto the base segment, used to measure distances
                // for the callback.
                Point2d startIntPr = prevCurve.GetClosestPointTo(startPoint).Point;
                Point2d endIntPr;
                //if it doesn't can be done
                if (offsetVertex == null)
                {
                    //trying to make rounding between segments
                    offsetVertex = ConstructRounding(entitySet, loop, prevCurve, curCurve,
                        ref startPoint, true, offset, curClockwise, nextClockwise);
                    //if impossible
                    if (offsetVertex == null)
                    {
                        // Nothing more is appended for this segment and endPoint is unchanged, so
                        // the next offset segment starts from the previous endPoint.
                        continue;
                    }
                    // After rounding, startPoint is the end of prevCurve's offset, so its
                    // projection marks where this segment's offset ends.
                    endIntPr = prevCurve.GetClosestPointTo(startPoint).Point;
                }
                else
                {
                    endIntPr = prevCurve.GetClosestPointTo(offsetVertex.Vertex).Point;
                }
                endPoint = offsetVertex.Vertex;

                //draw segment number in DWG file if directed 
                if (segmentMethod != null)
                {
                    // Distances are the length of all segments before curInd plus the length along
                    // prevCurve from parameter 0 to each projected point.
                    double lengthTotal = GetLengthOfSegments(baseEntity, curInd);
                    double prevParamStart = prevCurve.GetParameterOf(startIntPr);
                    double prevParamEnd = prevCurve.GetParameterOf(endIntPr);
                    double totalLengthStart = lengthTotal + prevCurve.GetLength(0, prevParamStart);
                    double totalLengthEnd = lengthTotal + prevCurve.GetLength(0, prevParamEnd);
                    segmentMethod(entitySet, totalLengthStart, totalLengthEnd, offset, curInd);
                }
                //drawing segment
                loop.Add(new BulgeVertex(startPoint, offsetVertex.Bulge));
            }
            //drawing last point of horizon
            loop.Add(new BulgeVertex(endPoint, 0));
        }

        /// <summary>
        /// Mirror of DrawOffsetForm that walks from the last drawable segment back to the first, so
        /// loop receives the outline in reverse vertex order.
        /// </summary>
        public static void DrawReverseOffsetForm(DBObjectCollection entitySet, Polyline baseEntity, double offset,
            BulgeVertexCollection loop, DrawOffsetFormSegment segmentMethod)
        {
            Point2d startPoint = new Point2d();
            Point2d endPoint;
            Curve2d nextCurve, curCurve;
            int numberOfSegments = GetSegmentsNumber(baseEntity);
            // -1 from the backward scan means no line or arc segment exists, and nothing is
            // appended.
            int firstSegm = GetLastSegment(baseEntity, out curCurve);
            if (firstSegm < 0)
            {
                return;
            }
            // The first drawable segment is where the backward walk stops.
            int lastSegm = GetSegment(baseEntity, 0, out nextCurve);

            Vector2d segmentOrtoVector = GetSegmentsOrthoVector(baseEntity, firstSegm);

            // Closed case: the outline starts from the meeting of the last and first segments'
            // offsets, with the plain end-point offset as the fallback.
            if (baseEntity.Closed)
            {
                int lastClockwise = IsArcClockwise(baseEntity, lastSegm);
                int firstClockwise = IsArcClockwise(baseEntity, firstSegm);
                var startSegm = GetOffsetSegment(curCurve, nextCurve, new Point2d(), offset, firstClockwise, lastClockwise);
                if (startSegm != null)
                {
                    endPoint = new LineSegment2d(curCurve.EndPoint, startSegm.Vertex).GetClosestPointTo(curCurve.EndPoint).Point;
                }
                else
                {
                    endPoint = curCurve.EndPoint + segmentOrtoVector * offset;
                }
            }
            else
            {
                // Open case: the outline starts at the last segment's end point moved along its
                // normal.
                endPoint = curCurve.EndPoint + segmentOrtoVector * offset;
            }

            // This initial value is overwritten at the start of every pass.
            double segmLength = GetLengthOfSegments(baseEntity, numberOfSegments);

            // i descends and is updated inside the body; after the first segment i-- leaves it
            // below lastSegm, which ends the loop.
            for (int i = firstSegm; i >= lastSegm;)
            {
                segmLength = GetLengthOfSegments(baseEntity, i);
                startPoint = endPoint;
                nextCurve = curCurve;
                int curClockwise = IsArcClockwise(baseEntity, i);

                int nextInd = i;

                // At the first segment there is no predecessor left. Both branches pick a curve so
                // that GetOffsetSegment still yields a final vertex.
                if (i == lastSegm)
                {
                    i--;
                    if (!baseEntity.Closed)
                    {
                        curCurve = nextCurve;
                    }
                    else
                    {
                        GetSegment(baseEntity, 0, out curCurve);
                    }
                }
                else
                {
                    // Steps back to the previous drawable segment; nextInd becomes the index
                    // passed to the callback and the one whose bulge sign is used below.
                    i = GetPrevSegment(baseEntity, i - 1, out curCurve);
                    nextInd = i;
                }
                int nextClockwise = IsArcClockwise(baseEntity, nextInd);

                //trying to draw offset form
                BulgeVertex offsetVertex = GetOffsetSegment(curCurve, nextCurve, startPoint, offset, nextClockwise, curClockwise);

                // Projection of the outline start onto the segment just traversed, for the
                // callback distances.
                Point2d startIntPr = nextCurve.GetClosestPointTo(startPoint).Point;
                Point2d endIntPr;
                //if it doesn't can be done
                if (offsetVertex == null)
                {
                    //trying to make rounding between segments
                    offsetVertex = ConstructRounding(entitySet, loop, curCurve, nextCurve,
                        ref startPoint, true, offset, nextClockwise, curClockwise);
                    //if impossible
                    if (offsetVertex == null)
                    {
                        // Same skip rule as the forward walk: endPoint stays put and the next pass
                        // starts from it.
                        continue;
                    }
                    endIntPr = nextCurve.GetClosestPointTo(startPoint).Point;
                }
                else
                {
                    endIntPr = nextCurve.GetClosestPointTo(offsetVertex.Vertex).Point;
                }
                endPoint = offsetVertex.Vertex;

                //draw segment number in DWG file if directed 
                if (segmentMethod != null)
                {
                    double nextParamStart = nextCurve.GetParameterOf(startIntPr);
                    double nextParamEnd = nextCurve.GetParameterOf(endIntPr);
                    // Unlike the forward walk, distances along the curve are measured from its
                    // interval's lower bound rather than from parameter 0.
                    double totalLengthStart = segmLength + nextCurve.GetLength(nextCurve.GetInterval().LowerBound, nextParamStart);
                    double totalLengthEnd = segmLength + nextCurve.GetLength(nextCurve.GetInterval().LowerBound, nextParamEnd);
                    segmentMethod(entitySet, totalLengthStart, totalLengthEnd, offset, nextInd);
                }
                //drawing segment
                loop.Add(new BulgeVertex(startPoint, offsetVertex.Bulge));
            }
            //drawing last point of horizon
            loop.Add(new BulgeVertex(endPoint, 0));
        }
    }
}
