/*
 * Represents a weld cross-section as a wrapper around a Polyline whose outline is filled solid
 * when drawn. Static helpers build that outline: GetWeldAssemblyTypeFromInput turns a short code
 * into a WeldAssemblyType, CheckPickedEntity accepts only circles and four-edge rectangular
 * polylines, and CreatePolylineForWeldAssembly finds the shared edge, overlap, corner or tangent
 * between the two picked shapes. It then appends triangles, sectors or circle-hugging outlines in
 * the first curve's plane and moves the result into world coordinates. WorldDraw calls Explode,
 * which hatches the outline as one loop, or as two triangles for the two-sided lap types when
 * their vertex list has eight or more entries. A single grip at the start point moves every vertex
 * together, and the static ChangeSide flag flips after each corner match, so consecutive
 * AngularNobevel builds alternate their choice of edges.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

using Telrarex.Entities;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Telrarex.Properties;

namespace Telrarex.Entities {
	/// <Summary>
	/// A weld assembly exactwrapper.
	/// </Summary>
	public class WeldAssembly : ExactWrapper<Polyline>, IWeldAssembly, IMoniker {
		
		#region Variables

		/// <Summary>
		/// A weld assembly type.
		/// </Summary>
		private WeldAssemblyType m_type;

		/// <Summary>
		/// Weld angle.
		/// </Summary>
		private const double WELDANGLE = Math.PI / 4;

		/// <Summary>
		/// Test variable for constructing triangles.
		/// </Summary>
		private static bool ChangeSide;

		#endregion

		#region Construction and destruction

		/// <Summary>
		/// Initializes a new instance of the Telrarex.Entities.WeldAssembly class.
		/// </Summary>
		///
		/// <param name="acadEnt">The acad ent to act as.</param>
		public WeldAssembly(Entity acadEnt) :
			base(acadEnt) {
		}

		/// <Summary>
		/// Initializes a new instance of the Telrarex.Entities.WeldAssembly class.
		/// </Summary>
		///
		/// <param name="acadEnt">			The acad ent to act as.</param>
		/// <param name="overrule">			The overrule.</param>
		public WeldAssembly(Entity acadEnt, Overrule overrule) :
			base(acadEnt, overrule) {
		}

		#endregion

		#region Properties

		/// <Summary>
		/// Gets the name of the weld assembly.
		/// </Summary>
		///
		/// <value>
		/// The name of the entity.
		/// </value>
		public override string EntityName {
			get { return Resources.WeldAssembly; }
		}

		/// <Summary>
		/// Gets the type of the weld.
		/// </Summary>
		///
		/// <value>
		/// The type of the weld.
		/// </value>
		public string WeldType {
			get {
				// Groups each of the fifteen types that GetWeldAssemblyTypeFromInput can produce
				// by the two parts they join; Wrong, or any value not listed, falls out of the
				// switch.
				switch (Type) {
					case WeldAssemblyType.AngularNobevel:
					case WeldAssemblyType.AngularBevel:
						return Resources.Angular2Plates;
					case WeldAssemblyType.Butt1SideBevel:
					case WeldAssemblyType.Butt2SideBevel:
					case WeldAssemblyType.Butt1SideNobevel:
					case WeldAssemblyType.Butt2SideNobevel:
						return Resources.Butt2Plates;
					case WeldAssemblyType.Lap1SidePlates:
					case WeldAssemblyType.Lap2SidePlates:
						return Resources.Lap2Plates;
					case WeldAssemblyType.Lap1SideBolts:
					case WeldAssemblyType.Lap2SideBolts:
						return Resources.Lap2Bolts;
					case WeldAssemblyType.LapBoltPlate:
						return Resources.LapBoltPlate;
					case WeldAssemblyType.Tee1SideBevel:
					case WeldAssemblyType.Tee2SideBevel:
					case WeldAssemblyType.Tee1SideNobevel:
					case WeldAssemblyType.Tee2SideNobevel:
						return Resources.Tee2Plates;
				}
				// Reached for Wrong and any unlisted value, so callers get an empty label rather
				// than an exception.
				return "";
			}
		}

		/// <Summary>
		/// Gets the type of the joint.
		/// </Summary>
		///
		/// <value>
		/// The type of the joint.
		/// </value>
		public string JointType {
			get {
				// Lap2SideBolts and LapBoltPlate both report two-sided, while the lap-with-plates,
				// tee and angular types use the Angular labels split by one or two sides.
				switch (Type) {
					case WeldAssemblyType.Lap2SideBolts:
					case WeldAssemblyType.LapBoltPlate:
						return Resources.TwoSided;
					case WeldAssemblyType.Lap1SideBolts:
						return Resources.OneSided;
					case WeldAssemblyType.Lap1SidePlates:
					case WeldAssemblyType.Tee1SideBevel:
					case WeldAssemblyType.Tee1SideNobevel:
					case WeldAssemblyType.AngularNobevel:
					case WeldAssemblyType.AngularBevel:
						return Resources.AngularOneSided;
					case WeldAssemblyType.Lap2SidePlates:
					case WeldAssemblyType.Tee2SideBevel:
					case WeldAssemblyType.Tee2SideNobevel:
						return Resources.AngularTwoSided;
					case WeldAssemblyType.Butt1SideBevel:
					case WeldAssemblyType.Butt1SideNobevel:
						return Resources.ButtOneSided;
					case WeldAssemblyType.Butt2SideBevel:
					case WeldAssemblyType.Butt2SideNobevel:
						return Resources.ButtTwoSided;
				}
				// Same empty fallback as WeldType for Wrong or unlisted values.
				return "";
			}
		}

		/// <Summary>
		/// Gets the type of the preparation.
		/// </Summary>
		///
		/// <value>
		/// The type of the preparation.
		/// </value>
		public string PreparationType {
			get {
				// Bolt laps get no preparation at all; the rest split by how many edges are
				// bevelled, with every Nobevel and plate-lap type reporting no edge bevel.
				switch (Type) {
					case WeldAssemblyType.Lap1SideBolts:
					case WeldAssemblyType.Lap2SideBolts:
					case WeldAssemblyType.LapBoltPlate:
						return Resources.NoPreparation;
					case WeldAssemblyType.Lap1SidePlates:
					case WeldAssemblyType.Lap2SidePlates:
					case WeldAssemblyType.Tee1SideNobevel:
					case WeldAssemblyType.Tee2SideNobevel:
					case WeldAssemblyType.Butt1SideNobevel:
					case WeldAssemblyType.Butt2SideNobevel:
					case WeldAssemblyType.AngularNobevel:
						return Resources.NoEdgeBevel;
					case WeldAssemblyType.Tee1SideBevel:
					case WeldAssemblyType.Butt1SideBevel:
					case WeldAssemblyType.AngularBevel:
						return Resources.OneEdgeBevel;
					case WeldAssemblyType.Tee2SideBevel:
					case WeldAssemblyType.Butt2SideBevel:
						return Resources.TwoEdgeBevel;
				}
				return "";
			}
		}

		/// <Summary>
		/// Gets or sets the type.
		/// </Summary>
		///
		/// <value>
		/// The type.
		/// </value>
		[XProperty((short)XPropID.WeldAssemblyType, WeldAssemblyType.Wrong)]
		public WeldAssemblyType Type {
			get {
				// OnProperty runs on both get and set before m_type is touched; the setter stores
				// any WeldAssemblyType as given, Wrong included, with no check.
				OnProperty();
				return m_type;
			}
			set {
				OnProperty();
				m_type = value;
			}
		}

		#endregion

		#region Base virtual implementation

		/// <Summary>
		/// Gets unique id for weld assembly.
		/// </Summary>
		///
		/// <returns>
		/// The class id.
		/// </returns>
		public override Guid GetClassID() {
			// A new Guid is parsed from the same constant on every call, so every WeldAssembly
			// reports one identical class id.
			return new Guid("{E885F6FD-2CF6-401a-8933-17E03339DFF2}");
		}

		/// <Summary>
		/// Redraws himself.
		/// </Summary>
		///
		/// <param name="wd">The wd.</param>
		///
		/// <returns>Always true.
		/// </returns>
		public override bool WorldDraw(WorldDraw wd) {
			// Draws by reusing Explode: the hatches it produces are temporary, so each is drawn
			// into this WorldDraw and then disposed, and the using block disposes the collection
			// itself.
			using (DBObjectCollection entitySet = new DBObjectCollection()) {
				// The marker is set once before any hatch is drawn, so every piece shares
				// selection marker 1.
				wd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
				this.Explode(entitySet);
				foreach (Drawable drawObj in entitySet) {
					drawObj.WorldDraw(wd);
					drawObj.Dispose();
				}
			}
			// Returns true even when Explode produced nothing, such as for an empty polyline or a
			// lap outline with too few vertices.
			return true;
		}

		/// <Summary>
		/// Explodes himself in singular objects.
		/// </Summary>
		///
		/// <param name="entitySet">Set of entity.</param>
		public override void Explode(DBObjectCollection entitySet) {
			// An empty outline, including the empty polyline CreatePolylineForWeldAssembly returns
			// for a type it has no case for, produces no hatch.
			if (BaseEntity.NumberOfVertices == 0) return;
			// Wrong data
			if (Type == WeldAssemblyType.Lap2SidePlates || Type == WeldAssemblyType.Lap2SideBolts) {
				// Only the two-sided lap types are split into separate loops; every other type,
				// and a lap outline with exactly seven entries, falls through to the single loop
				// below.
				BulgeVertexCollection coll = new BulgeVertexCollection();
				PolylineHelper.ConstructBulgeVertexCollectionFromPolyline(this.BaseEntity, coll);
				// Fewer than seven entries leaves entitySet unchanged.
				if (coll.Count < 7) return; // Wrong data
				// For an outline built by the Lap2SidePlates branch of
				// CreatePolylineForWeldAssembly, vertices 0–3 and 4–7 are two runs of corner,
				// point along the edge, offset point and corner again; indices 0–2 and 4–6 are the
				// first three of each run, so each triangle is closed back to its own first vertex
				// and hatched on its own, leaving entries 3 and 7 out.
				if (coll.Count != 7) {
					HatchLoop loop1 = new HatchLoop(HatchLoopTypes.Polyline);
					loop1.Polyline.Add(coll[0]);
					loop1.Polyline.Add(coll[1]);
					loop1.Polyline.Add(coll[2]);
					loop1.Polyline.Add(coll[0]);
					PolylineHelper.DrawSolidHatchInArea(this.BaseEntity, entitySet, loop1);
					HatchLoop loop2 = new HatchLoop(HatchLoopTypes.Polyline);
					loop2.Polyline.Add(coll[4]);
					loop2.Polyline.Add(coll[5]);
					loop2.Polyline.Add(coll[6]);
					loop2.Polyline.Add(coll[4]);
					PolylineHelper.DrawSolidHatchInArea(this.BaseEntity, entitySet, loop2);
					// Returning here keeps the whole-outline loop below from also being hatched.
					return;
				} // else if (coll.Count == 7) handling all
			}
			// Default path: the whole polyline, bulges included, becomes one hatch loop.
			HatchLoop loop = new HatchLoop(HatchLoopTypes.Polyline);
			PolylineHelper.ConstructBulgeVertexCollectionFromPolyline(this.BaseEntity, loop.Polyline);
			PolylineHelper.DrawSolidHatchInArea(this.BaseEntity, entitySet, loop);
		}

		/// <Summary>
		/// Gets the grip points.
		/// </Summary>
		///
		/// <param name="grips">		  The grips.</param>
		/// <param name="curViewUnitSize">Size of the current view unit.</param>
		/// <param name="gripSize">		  Size of the grip.</param>
		/// <param name="curViewDir">	  The current view dir.</param>
		/// <param name="bitFlags">		  The bit flags.</param>
		public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags) {
			// Only one grip is offered, at the polyline's start point with Id 0, so individual
			// vertices cannot be dragged.
			TelrarexGripData data = new TelrarexGripData() { GripPoint = this.BaseEntity.StartPoint, Id = 0 };
			grips.Add(data);
		}

		/// <Summary>
		/// Moves the grip points at.
		/// </Summary>
		///
		/// <param name="grips">  The grips.</param>
		/// <param name="offset"> The offset.</param>
		/// <param name="bitFlags">The bit flags.</param>
		public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags) {
			// Grips of other types and zero offsets are skipped.
			foreach (GripData data in grips) {
				if (data is TelrarexGripData) {
					TelrarexGripData sData = data as TelrarexGripData;
					if (offset.IsZeroLength()) continue;
					// Move whole assembly
					Point3d point1 = this.BaseEntity.StartPoint;
					// A grip is acted on only while it matches the start point within the default
					// tolerance of IsEqualTo; a match shifts every vertex by the same offset, so
					// the outline moves rigidly and keeps its shape.
					if (sData.GripPoint.IsEqualTo(point1)) {
						for (int i = 0; i < this.BaseEntity.NumberOfVertices; i++) {
							// GetPoint3dAt returns world coordinates while SetPointAt takes a 2D
							// point, so the moved point passes through
							// PolylineHelper.Convert3dPoint with this polyline before being
							// stored.
							Point3d newpoint = this.BaseEntity.GetPoint3dAt(i) + offset;
							this.BaseEntity.SetPointAt(i, PolylineHelper.Convert3dPoint(this.BaseEntity, newpoint));
						}
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Maps an exact, case-sensitive code to a type; a code not in the list, or null, reaches
		/// default and yields Wrong, which the label properties turn into empty strings and
		/// CreatePolylineForWeldAssembly has no case for.
		/// </summary>
		internal static WeldAssemblyType GetWeldAssemblyTypeFromInput(string input) {
			switch (input) {
				case "L2B": return WeldAssemblyType.Lap2SideBolts;
				case "L1B": return WeldAssemblyType.Lap1SideBolts;
				case "LBP": return WeldAssemblyType.LapBoltPlate;
				case "L2P": return WeldAssemblyType.Lap2SidePlates;
				case "L1P": return WeldAssemblyType.Lap1SidePlates;
				case "T1N": return WeldAssemblyType.Tee1SideNobevel;
				case "T2N": return WeldAssemblyType.Tee2SideNobevel;
				case "T1B": return WeldAssemblyType.Tee1SideBevel;
				case "T2B": return WeldAssemblyType.Tee2SideBevel;
				case "B1N": return WeldAssemblyType.Butt1SideNobevel;
				case "B2N": return WeldAssemblyType.Butt2SideNobevel;
				case "B1B": return WeldAssemblyType.Butt1SideBevel;
				case "B2B": return WeldAssemblyType.Butt2SideBevel;
				case "AN": return WeldAssemblyType.AngularNobevel;
				case "AB": return WeldAssemblyType.AngularBevel;
				default: {
						return WeldAssemblyType.Wrong;
					}
			}
		}

		#region Implementation

		/// <summary>
		/// Builds the weld outline from two picked curves: every vertex is added as a 2D point in
		/// the first curve's plane, and the polyline is moved into world space only at the end.
		/// Returns null when the curves are not coplanar, when a branch gets the wrong kind of
		/// curve, or when its geometric search finds nothing; a type with no case returns an empty
		/// polyline.
		/// </summary>
		internal static Polyline CreatePolylineForWeldAssembly(WeldAssemblyType weldAsmType, Curve acadCurve1, Curve acadCurve2, Point3d orientationPoint) {
			if (acadCurve1.GetPlane().IsCoplanarTo(acadCurve2.GetPlane()) == false) return null;
			// The first curve's plane is the 2D frame for every Convert2d call below and for the
			// final PlaneToWorld transform.
			Plane plane = acadCurve1.GetPlane();
			Polyline pline = new Polyline();
			switch (weldAsmType) {
				case WeldAssemblyType.Lap2SideBolts: {
						// Both halves pass side true, but the second call swaps the circles, which
						// reverses the centre line and its perpendicular, so the two halves land
						// on opposite sides of the line between the centres.
						if (acadCurve1 is Circle && acadCurve2 is Circle) {
							Circle circle1 = acadCurve1 as Circle;
							Circle circle2 = acadCurve2 as Circle;
							Point3d finalPoint;
							ConstructPolylineForSemicircle(pline, plane, circle1, circle2, true, out finalPoint);
							ConstructPolylineForSemicircle(pline, plane, circle2, circle1, true, out finalPoint);
							pline.Closed = true;
						} else return null;
						break;
					}
				case WeldAssemblyType.Lap1SideBolts: {
						if (acadCurve1 is Circle && acadCurve2 is Circle) {
							Circle circle1 = acadCurve1 as Circle;
							Circle circle2 = acadCurve2 as Circle;
							LineSegment3d segment = new LineSegment3d(circle1.Center, circle2.Center);
							// side is false when the orientation point lies left of the line from
							// the first centre to the second, taking the plane normal as up, and
							// true when it lies right; only that half is built.
							bool side = GetSideOfPoint(orientationPoint, segment, plane);
							Point3d finalPoint;
							ConstructPolylineForSemicircle(pline, plane, circle1, circle2, side, out finalPoint);
							// Ends the outline at the point the half-outline finished on; when the
							// circles are apart that is where the centre line meets the second
							// circle, so closing runs straight back along the centre line.
							pline.AddVertexAt(pline.NumberOfVertices, finalPoint.Convert2d(plane), 0.0, 0.0, 0.0);
							pline.Closed = true;
						} else return null;
						break;
					}
				case WeldAssemblyType.LapBoltPlate: {
						// The circle must be picked first and the plate second.
						if (acadCurve1 is Circle && acadCurve2 is Polyline) {
							Circle circle = acadCurve1 as Circle;
							Polyline plateLine = acadCurve2 as Polyline;
							LineSegment3d[] segments = GetRectangleSegments(plateLine);
							// The plate edge that the circle touches at a single point is the edge
							// the weld is built against.
							LineSegment3d segment = FindTangentSegment(circle, segments);
							if (segment == null) return null;
							// side records which side of that edge the circle's centre is on.
							bool side = GetSideOfPoint(circle.Center, segment, plane);
							Point3d finalPoint;
							ConstructPolylineForSemicircle(pline, plane, circle, segment, side, out finalPoint);
							// The second half uses the reversed edge with the opposite side flag;
							// both flips cancel in the perpendicular the helper computes, so it
							// reuses the same foot point and mirrors the shape to the other
							// direction along the edge.
							segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							ConstructPolylineForSemicircle(pline, plane, circle, segment, !side, out finalPoint);
							pline.Closed = true;
						} else return null;
						break;
					}
				case WeldAssemblyType.Butt1SideBevel: {
						// Both picks must be rectangles sharing one whole edge, with the same
						// endpoints in either order.
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							LineSegment3d segment = FindCommonSegment(segments1, segments2);
							if (segment == null) return null;
							LineSegment3d segment2 = GetCenterSegment(segment, plate1.GetPlane());
							// The centre segment is the perpendicular from the shared edge's
							// midpoint; if the orientation point falls on its false side the edge
							// is reversed, so afterwards EndPoint is the end on the orientation
							// point's side of the midpoint.
							if (!GetSideOfPoint(orientationPoint, segment2, plane)) segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							bool side = GetSideOfPoint(orientationPoint, segment, plane);
							// With bothSides and startInMiddle false this draws one 45° triangle
							// from StartPoint, its arc at the end nearest the orientation point
							// and on the orientation point's side of the edge.
							ConstructPolylineForButtTriangle(pline, plane, segment, false, side, false);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Butt2SideBevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							LineSegment3d segment = FindCommonSegment(segments1, segments2);
							if (segment == null) return null;
							bool side = GetSideOfPoint(orientationPoint, segment, plane);
							// Two triangles start at the edge midpoint; the second uses the
							// reversed edge with !side, and those two flips cancel, so both lie on
							// the orientation point's side and open toward opposite ends.
							ConstructPolylineForButtTriangle(pline, plane, segment, false, side, true);
							segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							ConstructPolylineForButtTriangle(pline, plane, segment, false, !side, true);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Butt1SideNobevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							LineSegment3d segment = FindCommonSegment(segments1, segments2);
							if (segment == null) return null;
							LineSegment3d segment2 = GetCenterSegment(segment, plate1.GetPlane());
							if (!GetSideOfPoint(orientationPoint, segment2, plane)) segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							// No side test against the edge here: bothSides spreads the triangle
							// evenly across the edge at its end, so side only sets vertex order
							// and arc direction.
							ConstructPolylineForButtTriangle(pline, plane, segment, true, true, false);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Butt2SideNobevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							LineSegment3d segment = FindCommonSegment(segments1, segments2);
							if (segment == null) return null;
							// As in Butt2SideBevel both triangles start at the midpoint, and with
							// bothSides each straddles its own end of the edge.
							ConstructPolylineForButtTriangle(pline, plane, segment, true, true, true);
							segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							ConstructPolylineForButtTriangle(pline, plane, segment, true, false, true);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Tee1SideBevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d orpoint = new Point3d();
							// FindPartSegment returns the edge lying wholly on an edge of the
							// other rectangle, and orpoint is a corner of that edge's own
							// rectangle, on the opposite edge.
							LineSegment3d segment = FindPartSegment(segments1, segments2, out orpoint);
							if (segment == null) return null;
							LineSegment3d segment2 = GetCenterSegment(segment, plate1.GetPlane());
							if (!GetSideOfPoint(orientationPoint, segment2, plane)) segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							// side comes from orpoint, so the triangle is offset toward the
							// interior of the rectangle that owns the contained edge.
							bool side = GetSideOfPoint(orpoint, segment, plane);
							ConstructPolylineForTeeTriangle(pline, plane, segment, side, false);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Tee2SideBevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d orpoint = new Point3d();
							LineSegment3d segment = FindPartSegment(segments1, segments2, out orpoint);
							if (segment == null) return null;
							bool side = GetSideOfPoint(orpoint, segment, plane);
							// Mirrored pair from the midpoint, kept on orpoint's side because the
							// edge is reversed and the side flag flipped together.
							ConstructPolylineForTeeTriangle(pline, plane, segment, side, true);
							segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							ConstructPolylineForTeeTriangle(pline, plane, segment, !side, true);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Tee1SideNobevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d orpoint = new Point3d();
							LineSegment3d segment = FindPartSegment(segments1, segments2, out orpoint);
							if (segment == null) return null;
							LineSegment3d segment2 = GetCenterSegment(segment, plate1.GetPlane());
							if (!GetSideOfPoint(orientationPoint, segment2, plane)) segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							bool side = GetSideOfPoint(orpoint, segment, plane);
							// The sector sits at the edge's EndPoint with the contained edge's own
							// length as radius.
							ConstructPolylineForSector(pline, plane, segment, side, segment.Length);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Tee2SideNobevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d orpoint = new Point3d();
							LineSegment3d segment = FindPartSegment(segments1, segments2, out orpoint);
							if (segment == null) return null;
							bool side = GetSideOfPoint(orpoint, segment, plane);
							// One sector at each end of the contained edge, both on orpoint's
							// side, each with the edge length as radius.
							ConstructPolylineForSector(pline, plane, segment, side, segment.Length);
							segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							ConstructPolylineForSector(pline, plane, segment, !side, segment.Length);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Lap1SidePlates: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d orpoint = new Point3d();
							double h1, h2;
							// CreateCommonSegment returns the overlap of two parallel edges plus
							// the length of each rectangle's neighbouring edge, h1 for the first
							// pick and h2 for the second.
							LineSegment3d segment = CreateCommonSegment(segments1, segments2, out orpoint, out h1, out h2);
							if (segment == null) return null;
							LineSegment3d segment2 = GetCenterSegment(segment, plate1.GetPlane());
							double length = h1;
							bool side = GetSideOfPoint(orpoint, segment, plane);
							// The sector is built at EndPoint, so reversing puts it at the end
							// nearest the orientation point and switches the radius to the second
							// plate's height; side was computed before the reversal, so the sector
							// also moves to the other side of the overlap line.
							if (!GetSideOfPoint(orientationPoint, segment2, plane)) {
								segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
								length = h2;
							}
							ConstructPolylineForSector(pline, plane, segment, side, length);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.Lap2SidePlates: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d orpoint = new Point3d();
							double h1, h2;
							LineSegment3d segment = CreateCommonSegment(segments1, segments2, out orpoint, out h1, out h2);
							if (segment == null) return null;
							bool side = GetSideOfPoint(orpoint, segment, plane);
							// Both sectors reuse one side flag, but the second is built on the
							// reversed overlap, so it sits at the opposite end and on the opposite
							// side of the overlap line, with radii h1 and h2.
							ConstructPolylineForSector(pline, plane, segment, side, h1);
							segment = new LineSegment3d(segment.EndPoint, segment.StartPoint);
							ConstructPolylineForSector(pline, plane, segment, side, h2);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.AngularBevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d orpoint = new Point3d();
							// FindHeadSegment returns the shorter of two collinear edges that
							// share a corner, oriented to end at that corner, and orpoint from the
							// opposite edge of its rectangle.
							LineSegment3d segment = FindHeadSegment(segments1, segments2, out orpoint);
							if (segment == null) return null;
							bool side = GetSideOfPoint(orpoint, segment, plane);
							// The sector's corner at the shared corner is a right angle, with legs
							// as long as that shorter edge.
							ConstructPolylineForSector(pline, plane, segment, side);
							pline.Closed = true;
						}
						else return null;
						break;
					}
				case WeldAssemblyType.AngularNobevel: {
						if (acadCurve1 is Polyline && acadCurve2 is Polyline) {
							Polyline plate1 = acadCurve1 as Polyline;
							Polyline plate2 = acadCurve2 as Polyline;
							LineSegment3d[] segments1 = GetRectangleSegments(plate1);
							LineSegment3d[] segments2 = GetRectangleSegments(plate2);
							Point3d start = new Point3d();
							Vector3d dir1 = new Vector3d();
							Vector3d dir2 = new Vector3d();
							double length;
							// FindCommonPoint needs a corner shared by both rectangles whose edges
							// don't overlap; it also flips the static ChangeSide flag, so picking
							// the same pair twice can give a different sector.
							if (!FindCommonPoint(segments1, segments2, out start, out dir1, out dir2, out length)) return null;
							ConstructPolylineForSector(pline, plane, start, dir1, dir2, length);
							pline.Closed = true;
						}
						else return null;
						break;
					}
			}
			// Every vertex was added in plane coordinates, so one transform places the whole
			// outline in world space; this also runs on the empty polyline of an unhandled type.
			pline.TransformBy(Matrix3d.PlaneToWorld(plane));
			return pline;
		}

		/// <summary>
		/// Returns a perpendicular as long as segment, starting at its midpoint. Example with
		/// normal +Z: (0,0)-(4,0) gives dir1 (4,0,0), dir1×normal (0,-4,0), negated (0,4,0), so the
		/// result is (2,0)-(2,4), pointing to the segment's left.
		/// </summary>
		private static LineSegment3d GetCenterSegment(LineSegment3d segment, PlanarEntity plane) {
			Vector3d dir1 = segment.EndPoint - segment.StartPoint;
			Vector3d dir2 = -dir1.CrossProduct(plane.Normal);
			Point3d start = segment.StartPoint + (dir1 / 2);
			return new LineSegment3d(start, start + dir2);
		}

		/// <summary>
		/// Returns false when point is left of start→end (the cross product points along the plane
		/// normal) and true otherwise. Example with normal +Z and segment (0,0)-(4,0): point (1,1)
		/// gives (0,0,4) and false, point (1,-1) gives (0,0,-4) and true. The triangle and sector
		/// helpers likewise read a false flag as the left side.
		/// </summary>
		private static bool GetSideOfPoint(Point3d point, LineSegment3d segment, PlanarEntity plane) {
			Vector3d dir1 = segment.EndPoint - segment.StartPoint;
			Vector3d dir2 = point - segment.StartPoint;
			if (dir1.CrossProduct(dir2).IsCodirectionalTo(plane.Normal)) return false;
			else return true;
		}

		/// <summary>
		/// Appends an outline hugging one side of two nearby circles: an arc on circle1 from its
		/// centre-line or intersection point to a tangent point, an arc along the circle having the
		/// centre line as diameter over to circle2's tangent point, and an arc on circle2 back. If
		/// any check fails it returns with no vertices added and finalPoint left at the default
		/// point.
		/// </summary>
		private static void ConstructPolylineForSemicircle(Polyline pline, PlanarEntity plane, Circle circle1, Circle circle2, bool side, out Point3d finalPoint) {
			finalPoint = new Point3d();
			double d = circle1.Center.DistanceTo(circle2.Center);
			// Rejects circles overlapping by more than a third of the smaller radius. Example r1 =
			// r2 = 6: r1+r2-d must not exceed 2, so d must be at least 10.
			if (circle1.Radius + circle2.Radius - d > Math.Min(circle1.Radius, circle2.Radius) / 3) return;
			bool grapple = false;
			// grapple marks touching or overlapping circles, which are joined through their
			// intersection points instead of through the centre line.
			if (d <= circle1.Radius + circle2.Radius) grapple = true;
			// Rejects a gap larger than the smaller radius; with r1 = r2 = 6 the centres may be at
			// most 18 apart.
			if (d > circle1.Radius + circle2.Radius + Math.Min(circle1.Radius, circle2.Radius)) return;
			CircularArc3d arc1 = new CircularArc3d(circle1.Center, circle1.Normal, circle1.Radius);
			CircularArc3d arc2 = new CircularArc3d(circle2.Center, circle2.Normal, circle2.Radius);
			LineSegment3d segment = new LineSegment3d(circle1.Center, circle2.Center);
			Point3d mid = circle1.Center + (circle2.Center - circle1.Center) / 2;
			// midCircle has the centre line as diameter, so by Thales each point where it meets a
			// circle sees the two centres at a right angle; points1 are the points of circle1
			// whose tangent passes through circle2's centre, and points2 the same for circle2.
			CircularArc3d midCircle = new CircularArc3d(mid, circle1.Normal, d / 2);
			Point3d[] points1 = arc1.IntersectWith(midCircle);
			Point3d[] points2 = arc2.IntersectWith(midCircle);
			// Each circle must meet midCircle at exactly two points, otherwise nothing is added.
			if (points1 == null || points1.Length != 2 || points2 == null || points2.Length != 2) return;

			Point3d grapplePoint = new Point3d();
			int side2 = 0;
			Point3d[] points3;
			if (grapple) {
				// grapplePoint and side2 pick one circle centre and a sign for the arc between the
				// intersection points; the choice compares the two centres as vectors from the
				// coordinate origin.
				Vector3d dir1 = arc1.Center.GetAsVector();
				Vector3d dir2 = arc2.Center.GetAsVector();
				Vector3d dir3 = dir1.CrossProduct(dir2);
				bool side3 = dir3.IsCodirectionalTo(plane.Normal);
				if (side3) {
					grapplePoint = arc1.Center;
					side2 = 1;
				}
				else {
					side2 = -1;
					grapplePoint = arc2.Center;
				}

				points3 = arc1.IntersectWith(arc2);
				if (points3 == null || (points3.Length != 1 && points3.Length != 2)) return;
				// A single intersection point, from touching circles, is doubled so points3[0] and
				// points3[1] can be used the same way.
				if (points3.Length == 1) points3 = new Point3d[] { points3[0], points3[0] };
				else {
					dir1 = points3[0] - arc1.Center;
					dir2 = points3[1] - arc1.Center;
					dir3 = dir1.CrossProduct(dir2);
					side3 = dir3.IsCodirectionalTo(plane.Normal);
					// Two intersection points are ordered so that turning from points3[0] to
					// points3[1] around circle1's centre is counterclockwise about the plane
					// normal exactly when side is true.
					if (side3 ^ side) {
						Point3d swap = points3[0];
						points3[0] = points3[1];
						points3[1] = swap;
					}
				}
			}
			else {
				// With the circles apart, the centre line from circle1's centre crosses each
				// circle once; points3 holds circle1's crossing, then circle2's.
				Point3d[] points1t = arc1.IntersectWith(segment);
				Point3d[] points2t = arc2.IntersectWith(segment);
				if (points1t == null || points1t.Length != 1 || points2t == null || points2t.Length != 1) return;
				points3 = new Point3d[] { points1t[0], points2t[0] };
			}

			// dirSegment is the right-hand perpendicular of the centre line. After the two swaps
			// below, points1[1] and points2[0] both lie left of the line when side is false and
			// right when it is true; those are the tangent points used.
			Vector3d dirSegment = segment.Direction.CrossProduct(plane.Normal);
			Vector3d dirCircle1 = points1[0] - midCircle.Center;
			bool change = dirCircle1.DotProduct(dirSegment) < 0;
			if (change ^ side) {
				Point3d swap = points1[0];
				points1[0] = points1[1];
				points1[1] = swap;
			}

			dirCircle1 = points2[0] - midCircle.Center;
			change = dirCircle1.DotProduct(dirSegment) > 0;
			if (change ^ side) {
				Point3d swap = points2[0];
				points2[0] = points2[1];
				points2[1] = swap;
			}

			// sd turns side into a sign, +1 for left and -1 for right, applied to the unsigned
			// bulges.
			double sd = 1;
			if (side) sd = -1;

			// Vertex order is the circle1 point from points3, circle1's tangent point, then
			// circle2's tangent point; each bulge spans the arc from its vertex to the next around
			// the named centre, with the midCircle arc given the opposite sign.
			double bulge = sd * GetAbsBulgeForArc(points3[0], points1[1], arc1.Center);
			pline.AddVertexAt(pline.NumberOfVertices, points3[0].Convert2d(plane), bulge, 0.0, 0.0);
			bulge = -(sd * GetAbsBulgeForArc(points1[1], points2[0], midCircle.Center));
			pline.AddVertexAt(pline.NumberOfVertices, points1[1].Convert2d(plane), bulge, 0.0, 0.0);

			// Touching circles add the first intersection point again, with a bulge sized from the
			// arc points3[0]→points3[1] around grapplePoint, and return it as finalPoint; circles
			// apart return circle2's centre-line crossing, which callers use to continue or close
			// the outline.
			if (grapple) {
				bulge = (sd * GetAbsBulgeForArc(points2[0], points3[0], arc2.Center));
				pline.AddVertexAt(pline.NumberOfVertices, points2[0].Convert2d(plane), bulge, 0.0, 0.0);
				bulge = (side2 * GetAbsBulgeForArc(points3[0], points3[1], grapplePoint));
				pline.AddVertexAt(pline.NumberOfVertices, points3[0].Convert2d(plane), bulge, 0.0, 0.0);
				finalPoint = points3[0];
			}
			else {
				bulge = (sd * GetAbsBulgeForArc(points2[0], points3[1], arc2.Center));
				pline.AddVertexAt(pline.NumberOfVertices, points2[0].Convert2d(plane), bulge, 0.0, 0.0);
				finalPoint = points3[1];
			}
		}

		/// <summary>
		/// Line variant used by LapBoltPlate: appends the foot point on the edge, a point r·√2
		/// further along the edge, and the circle point r along the edge direction from the centre,
		/// then returns the foot as finalPoint.
		/// </summary>
		private static void ConstructPolylineForSemicircle(Polyline pline, PlanarEntity plane, Circle circle, LinearEntity3d segment, bool side, out Point3d finalPoint) {
			finalPoint = new Point3d();
			double sd = 1;
			if (side) sd = -1;
			Vector3d dir1 = segment.Direction.CrossProduct(plane.Normal);
			// dir1 is the edge's right-hand perpendicular; with sd from side, line1 runs from a
			// point r·√2 off the centre back to the centre, toward the edge for the side
			// LapBoltPlate passes. Example: centre (0,4), r 4, edge (-10,0)-(10,0), normal +Z: the
			// centre is left, side false, sd 1, dir1 (0,-1,0), line1 starts at (0,-1.657) and
			// crosses the edge at (0,0), finalPoint2 is (5.657,0) and arcPoint (4,4).
			LineSegment3d line1 = new LineSegment3d(circle.Center + (dir1 * sd * circle.Radius * Math.Sqrt(2)), circle.Center);
			Point3d[] points = line1.IntersectWith(segment);
			// No single crossing, as when the centre is farther than r·√2 from the edge, leaves
			// the polyline unchanged.
			if (points == null || points.Length != 1) return;

			Point3d finalPoint2 = points[0] + (segment.Direction * line1.Length);
			Point3d arcPoint = circle.Center + (segment.Direction * circle.Radius);

			pline.AddVertexAt(pline.NumberOfVertices, points[0].Convert2d(plane), 0.0, 0.0, 0.0);
			// The first arc is sized around line1's start point and the second around the circle
			// centre, with the second given the opposite sign.
			double bulge = sd * GetAbsBulgeForArc(finalPoint2, arcPoint, line1.StartPoint);
			pline.AddVertexAt(pline.NumberOfVertices, finalPoint2.Convert2d(plane), bulge, 0.0, 0.0);
			bulge = -(sd * GetAbsBulgeForArc(arcPoint, points[0], circle.Center));
			pline.AddVertexAt(pline.NumberOfVertices, arcPoint.Convert2d(plane), bulge, 0.0, 0.0);
			finalPoint = points[0];
		}

		/// <summary>
		/// Appends start, point2 carrying the 45° arc bulge, and point3; the straight edge back
		/// from point3 comes from the next vertex or from closing. dir2 becomes the unit
		/// perpendicular on the left of start→end, or on the right when side is true.
		/// </summary>
		private static void ConstructPolylineForButtTriangle(Polyline pline, PlanarEntity plane, LineSegment3d segment, bool bothSides, bool side, bool startInMiddle) {
			Point3d start;
			if (startInMiddle) start = segment.MidPoint;
			else start = segment.StartPoint;
			Point3d point2;
			Vector3d dir1 = segment.EndPoint - start;
			Vector3d dir2 = dir1.CrossProduct(plane.Normal);
			dir2 = dir2 / -dir2.Length;
			if (side) dir2 = -dir2;
			// Example with 10 units from start to end: without bothSides point2 is the end and
			// point3 lies 10·tan45° = 10 off it, so the lines from start open at 45°; with
			// bothSides the offset is 10·tan22.5° ≈ 4.14 each way around the end, also opening 45°
			// but split evenly across the edge.
			if (bothSides) {
				dir2 = dir2 * dir1.Length * Math.Tan(WELDANGLE / 2);
				point2 = segment.EndPoint - dir2;
			}
			else {
				dir2 = dir2 * dir1.Length * Math.Tan(WELDANGLE);
				point2 = segment.EndPoint;
			}
			Point3d point3 = segment.EndPoint + dir2;
			// tan(WELDANGLE/4) = tan(π/16) ≈ 0.199 is the bulge of a 45° arc, and its sign follows
			// side so the arc mirrors with the triangle.
			double bulge = Math.Tan(WELDANGLE / 4);
			if (side) bulge = -bulge;
			pline.AddVertexAt(pline.NumberOfVertices, start.Convert2d(plane), 0.0, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point2.Convert2d(plane), bulge, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point3.Convert2d(plane), 0.0, 0.0, 0.0);
		}

		/// <summary>
		/// Same vertex pattern as the butt triangle, but point2 runs past the end along the edge
		/// and point3 stands perpendicular at the end. Example start (0,0), end (10,0), side false:
		/// point2 is (14.14,0) and point3 (10,10), both 10/cos45° from start, so the 45° bulge
		/// gives an arc centred on start.
		/// </summary>
		private static void ConstructPolylineForTeeTriangle(Polyline pline, PlanarEntity plane, LineSegment3d segment, bool side, bool startInMiddle) {
			Point3d start;
			if (startInMiddle) start = segment.MidPoint;
			else start = segment.StartPoint;
			Vector3d dir1 = segment.EndPoint - start;
			Point3d point2 = start + (segment.Direction * (dir1.Length / Math.Cos(WELDANGLE)));
			Vector3d dir2 = dir1.CrossProduct(plane.Normal);
			dir2 = dir2 / -dir2.Length;
			if (side) dir2 = -dir2;
			Point3d point3 = segment.EndPoint + (dir2 * dir1.Length);
			double bulge = Math.Tan(WELDANGLE / 4);
			if (side) bulge = -bulge;
			pline.AddVertexAt(pline.NumberOfVertices, start.Convert2d(plane), 0.0, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point2.Convert2d(plane), bulge, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point3.Convert2d(plane), 0.0, 0.0, 0.0);
		}

		/// <summary>
		/// Appends a four-vertex run at the segment's EndPoint: EndPoint, a point radius along the
		/// segment, a point radius off it on the left (right when side is true), and EndPoint
		/// again. The repeated corner is what lets Explode hatch vertices 0–2 and 4–6 as separate
		/// triangles for Lap2SidePlates.
		/// </summary>
		private static void ConstructPolylineForSector(Polyline pline, PlanarEntity plane, LineSegment3d segment, bool side, double radius) {
			Point3d start = segment.EndPoint;
			Point3d point2 = start + (segment.Direction * radius);
			Vector3d dir1 = -segment.Direction.CrossProduct(plane.Normal);
			if (side) dir1 = -dir1;
			Point3d point3 = segment.EndPoint + (dir1 * radius);
			double bulge = Math.Tan(WELDANGLE / 4);
			if (side) bulge = -bulge;
			pline.AddVertexAt(pline.NumberOfVertices, start.Convert2d(plane), 0.0, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point2.Convert2d(plane), bulge, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point3.Convert2d(plane), 0.0, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, start.Convert2d(plane), 0.0, 0.0, 0.0);
		}

		/// <summary>
		/// Variant used by AngularBevel: runs from StartPoint to EndPoint, steps one segment length
		/// perpendicular at EndPoint (left, or right when side), and returns to StartPoint, so the
		/// corner at EndPoint is a right angle and the 45° bulge lies on the EndPoint-to-point3
		/// edge.
		/// </summary>
		private static void ConstructPolylineForSector(Polyline pline, PlanarEntity plane, LineSegment3d segment, bool side) {
			Point3d start = segment.StartPoint;
			Point3d point2 = segment.EndPoint;
			Vector3d dir1 = -segment.Direction.CrossProduct(plane.Normal);
			if (side) dir1 = -dir1;
			Point3d point3 = segment.EndPoint + (dir1 * segment.Length);
			double bulge = Math.Tan(WELDANGLE / 4);
			if (side) bulge = -bulge;
			pline.AddVertexAt(pline.NumberOfVertices, start.Convert2d(plane), 0.0, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point2.Convert2d(plane), bulge, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point3.Convert2d(plane), 0.0, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, start.Convert2d(plane), 0.0, 0.0, 0.0);
		}

		/// <summary>
		/// Variant used by AngularNobevel: point2 and point3 are both length from start, and
		/// tan(angle/4) makes the arc span exactly the angle between the directions, giving a
		/// sector centred on start; the sign is positive when first-to-second turns
		/// counterclockwise about the plane normal. Example: perpendicular directions and length 5
		/// give bulge tan(22.5°) ≈ 0.414 and a quarter circle of radius 5.
		/// </summary>
		private static void ConstructPolylineForSector(Polyline pline, PlanarEntity plane, Point3d start, Vector3d firstDirection, Vector3d secondDirection, double length) {
			Point3d point2 = start + (firstDirection * length);
			Point3d point3 = start + (secondDirection * length);
			double bulge = Math.Tan(firstDirection.GetAngleTo(secondDirection) / 4);
			if (!firstDirection.CrossProduct(secondDirection).IsCodirectionalTo(plane.Normal)) bulge = -bulge;
			pline.AddVertexAt(pline.NumberOfVertices, start.Convert2d(plane), 0.0, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point2.Convert2d(plane), bulge, 0.0, 0.0);
			pline.AddVertexAt(pline.NumberOfVertices, point3.Convert2d(plane), 0.0, 0.0, 0.0);
		}

		/// <summary>
		/// Looks for a corner of rectangle 1 that coincides with a corner of rectangle 2, where
		/// segment1 leaves that corner and segment2 either leaves it too or arrives at it. The
		/// (i+3)%4, (j+3)%4 and (j+1)%4 indices pick the other edge at that corner, relying on
		/// GetRectangleSegments listing edges in order; all four directions gathered point away
		/// from the shared corner.
		/// </summary>
		private static bool FindCommonPoint(LineSegment3d[] segments1, LineSegment3d[] segments2, out Point3d commonPoint, out Vector3d firstDirection, out Vector3d secondDirection, out double length) {
			commonPoint = new Point3d();
			firstDirection = new Vector3d();
			secondDirection = new Vector3d();
			length = 0;
			if (segments1.Length != 4 || segments2.Length != 4) return false;
			Vector3d oldDirection = new Vector3d();
			Vector3d oldDirection2 = new Vector3d();
			Vector3d newDirection = new Vector3d();
			Vector3d newDirection2 = new Vector3d();
			for (int i = 0; i < 4; i++) {
				for (int j = 0; j < 4; j++) {
					LineSegment3d segment1 = segments1[i];
					LineSegment3d segment2 = segments2[j];
					// Parallel pairs are skipped.
					if (segment1.Direction.IsParallelTo(segment2.Direction)) continue;

					LineSegment3d newsegment = null;
					LineSegment3d newsegment2 = null;
					bool find = false;

					// segment2 leaves the corner, so its direction is used as is and rectangle 2's
					// previous edge, reversed, is its other corner edge.
					if (segment1.StartPoint.IsEqualTo(segment2.StartPoint)) {
						oldDirection = segment1.Direction;
						newDirection = segment2.Direction;
						newsegment = segments1[(i + 3) % 4];
						newsegment2 = segments2[(j + 3) % 4];
						oldDirection2 = -newsegment.Direction;
						newDirection2 = -newsegment2.Direction;
						find = true;
					}
					// segment2 arrives at the corner, so it is reversed and rectangle 2's next
					// edge is its other corner edge.
					if (segment1.StartPoint.IsEqualTo(segment2.EndPoint)) {
						oldDirection = segment1.Direction;
						newDirection = -segment2.Direction;
						newsegment = segments1[(i + 3) % 4];
						newsegment2 = segments2[(j + 1) % 4];
						oldDirection2 = -newsegment.Direction;
						newDirection2 = newsegment2.Direction;
						find = true;
					}

					if (find) {
						// If either corner edge of rectangle 2 points into the angle between
						// rectangle 1's corner edges, the rectangles overlap at the corner and no
						// sector is made.
						if (IsBetween(oldDirection, oldDirection2, newDirection) || IsBetween(oldDirection, oldDirection2, newDirection2)) return false;
						commonPoint = segment1.StartPoint;
						// The radius is the shortest of the four edges meeting at the corner, so
						// neither leg of the sector is longer than any of them.
						length = Math.Min(segment1.Length, segment2.Length);
						length = Math.Min(length, newsegment.Length);
						length = Math.Min(length, newsegment2.Length);

						// From each rectangle one of its two corner edges is chosen by whether it
						// lies between oldDirection and newDirection; ChangeSide inverts both
						// choices.
						if (IsBetween(oldDirection, newDirection, oldDirection2) ^ ChangeSide) firstDirection = oldDirection2;
						else firstDirection = oldDirection;

						if (IsBetween(oldDirection, newDirection, newDirection2) ^ ChangeSide) secondDirection = newDirection2;
						else secondDirection = newDirection;

						// ChangeSide is static and flipped after every match, so it is shared by
						// all assemblies and successive AngularNobevel builds alternate the chosen
						// edges.
						ChangeSide = !ChangeSide;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// True when candidate lies strictly inside the angle turning from vector1 to vector2,
		/// which requires all three cross products to point the same way. Example in the XY plane
		/// with vector1 (1,0,0) and vector2 (0,1,0): candidate (1,1,0) gives +Z each time and true;
		/// (-1,1,0) makes candidate×vector2 -Z and false.
		/// </summary>
		private static bool IsBetween(Vector3d vector1, Vector3d vector2, Vector3d candidate) {
			Vector3d crossProd1 = vector1.CrossProduct(vector2);
			Vector3d crossProd2 = vector1.CrossProduct(candidate);
			Vector3d crossProd3 = candidate.CrossProduct(vector2);
			if (crossProd1.IsCodirectionalTo(crossProd2) && crossProd2.IsCodirectionalTo(crossProd3)) return true;
			return false;
		}

		/// <summary>
		/// Returns the first edge whose infinite line meets the circle at exactly one point lying
		/// on the edge, that is an edge the circle touches; null when none does or the array does
		/// not hold four edges.
		/// </summary>
		private static LineSegment3d FindTangentSegment(Circle circle, LineSegment3d[] segments) {
			if (segments.Length != 4) return null;
			LineSegment3d outputSegment = null;
			CircularArc3d arc = new CircularArc3d(circle.Center, circle.Normal, circle.Radius);
			for (int i = 0; i < 4; i++) {
				LineSegment3d tempSegment = segments[i];
				Line3d tempLine = new Line3d(tempSegment.StartPoint, tempSegment.EndPoint);
				Point3d[] point = arc.IntersectWith(tempLine);
				if (point != null && point.Length == 1 && tempSegment.IsOn(point[0])) {
					outputSegment = tempSegment;
					break;
				}
			}
			return outputSegment;
		}

		/// <summary>
		/// Finds an edge present in both rectangles with matching endpoints in either direction and
		/// returns rectangle 1's copy; break leaves only the inner loop, so a later i can still
		/// replace the result.
		/// </summary>
		private static LineSegment3d FindCommonSegment(LineSegment3d[] segments1, LineSegment3d[] segments2) {
			if (segments1.Length != 4 || segments2.Length != 4) return null;
			LineSegment3d outputSegment = null;
			for (int i = 0; i < 4; i++) {
				for (int j = 0; j < 4; j++) {
					LineSegment3d segment1 = segments1[i];
					LineSegment3d segment2 = segments2[j];
					if ((segment1.StartPoint.IsEqualTo(segment2.StartPoint) && segment1.EndPoint.IsEqualTo(segment2.EndPoint)) ||
						(segment1.StartPoint.IsEqualTo(segment2.EndPoint) && segment1.EndPoint.IsEqualTo(segment2.StartPoint))) {
						outputSegment = segment1;
						break;
					}
				}
			}
			return outputSegment;
		}

		/// <summary>
		/// For parallel pairs, segment2 is first turned to run the same way as segment1, leaving
		/// the array unchanged. A shared start with one edge containing the other's end returns the
		/// shorter edge reversed; a shared end with one containing the other's start returns the
		/// shorter as is. Either way the result ends at the shared corner, and orientationPoint
		/// starts the opposite edge of its own rectangle.
		/// </summary>
		private static LineSegment3d FindHeadSegment(LineSegment3d[] segments1, LineSegment3d[] segments2, out Point3d orientationPoint) {
			if (segments1.Length != 4 || segments2.Length != 4) { orientationPoint = new Point3d(); return null; }
			LineSegment3d outputSegment = null;
			orientationPoint = new Point3d();
			for (int i = 0; i < 4; i++) {
				for (int j = 0; j < 4; j++) {
					LineSegment3d segment1 = segments1[i];
					LineSegment3d segment2 = segments2[j];
					if (!segment1.Direction.IsParallelTo(segment2.Direction)) continue;
					if (!segment1.Direction.IsCodirectionalTo(segment2.Direction)) segment2 = new LineSegment3d(segment2.EndPoint, segment2.StartPoint);
					if (segment1.StartPoint.IsEqualTo(segment2.StartPoint)) {
						if (segment1.IsOn(segment2.EndPoint)) {
							outputSegment = new LineSegment3d(segment2.EndPoint, segment2.StartPoint);
							orientationPoint = segments2[(j + 2) % 4].StartPoint;
							break;
						}
						if (segment2.IsOn(segment1.EndPoint)) {
							outputSegment = new LineSegment3d(segment1.EndPoint, segment1.StartPoint);
							orientationPoint = segments1[(i + 2) % 4].StartPoint;
							break;
						}
					}
					if (segment1.EndPoint.IsEqualTo(segment2.EndPoint)) {
						if (segment1.IsOn(segment2.StartPoint)) {
							outputSegment = segment2;
							orientationPoint = segments2[(j + 2) % 4].StartPoint;
							break;
						}
						if (segment2.IsOn(segment1.StartPoint)) {
							outputSegment = segment1;
							orientationPoint = segments1[(i + 2) % 4].StartPoint;
							break;
						}
					}
				}
			}
			return outputSegment;
		}

		/// <summary>
		/// Returns the edge lying wholly on a parallel edge of the other rectangle, testing
		/// rectangle 2's edge first, with orientationPoint taken from the opposite edge of the
		/// rectangle that owns it.
		/// </summary>
		private static LineSegment3d FindPartSegment(LineSegment3d[] segments1, LineSegment3d[] segments2, out Point3d orientationPoint) {
			if (segments1.Length != 4 || segments2.Length != 4) { orientationPoint = new Point3d(); return null; }
			LineSegment3d outputSegment = null;
			orientationPoint = new Point3d();
			for (int i = 0; i < 4; i++) {
				for (int j = 0; j < 4; j++) {
					LineSegment3d segment1 = segments1[i];
					LineSegment3d segment2 = segments2[j];
					if (!segment1.Direction.IsParallelTo(segment2.Direction)) continue;
					if (segment1.IsOn(segment2.StartPoint) && segment1.IsOn(segment2.EndPoint))
					{
						outputSegment = segment2;
						orientationPoint = segments2[(j + 2) % 4].StartPoint;
						break; 
					}
					if (segment2.IsOn(segment1.StartPoint) && segment2.IsOn(segment1.EndPoint)) {
						outputSegment = segment1;
						orientationPoint = segments1[(i + 2) % 4].StartPoint;
						break;
					}
				}
			}
			return outputSegment;
		}

		/// <summary>
		/// Finds parallel edges that overlap and returns the overlap, from an end of segment2
		/// inside segment1 to an end of segment1 inside segment2; when both ends qualify the later
		/// check wins. Example: segment1 (0,0)-(10,0) and segment2 (6,0)-(16,0) give (6,0)-(10,0).
		/// The heights are each rectangle's next edge length, and orientationPoint starts rectangle
		/// 1's opposite edge.
		/// </summary>
		private static LineSegment3d CreateCommonSegment(LineSegment3d[] segments1, LineSegment3d[] segments2, out Point3d orientationPoint, out double segment1Height, out double segment2Height) {
			segment1Height = 0;
			segment2Height = 0;
			if (segments1.Length != 4 || segments2.Length != 4) { orientationPoint = new Point3d(); return null; }
			LineSegment3d outputSegment = null;
			orientationPoint = new Point3d();
			for (int i = 0; i < 4; i++) {
				for (int j = 0; j < 4; j++) {
					LineSegment3d segment1 = segments1[i];
					LineSegment3d segment2 = segments2[j];
					if (!segment1.Direction.IsParallelTo(segment2.Direction)) continue;
					bool start = false;
					bool end = false;
					Point3d startPoint = new Point3d();
					Point3d endPoint = new Point3d();
					if (segment1.IsOn(segment2.StartPoint)) { startPoint = segment2.StartPoint; start = true; }
					if (segment1.IsOn(segment2.EndPoint)) { startPoint = segment2.EndPoint; start = true; }
					if (segment2.IsOn(segment1.StartPoint)) { endPoint = segment1.StartPoint; end = true; }
					if (segment2.IsOn(segment1.EndPoint)) { endPoint = segment1.EndPoint; end = true; }
					if (!start || !end) continue;
					outputSegment = new LineSegment3d(startPoint, endPoint);
					orientationPoint = segments1[(i + 2) % 4].StartPoint;
					segment1Height = segments1[(i + 1) % 4].Length;
					segment2Height = segments2[(j + 1) % 4].Length;
					break;
				}
			}
			return outputSegment;
		}

		/// <Summary>
		/// Checks the picked entity.
		/// </Summary>
		///
		/// <param name="picked">The picked.</param>
		///
		/// <returns>A Curve.</returns>
		internal static Curve CheckPickedEntity(DBObject picked) {
			// Accepts a polyline only if GetRectangleSegments finds four line edges with 0 and 2
			// parallel, 1 and 3 parallel, and 0 perpendicular to 1; a circle passes as is, and
			// anything else, null included, gives null.
			if (picked is Polyline) {
				Polyline pline = picked as Polyline;
				LineSegment3d[] segments = GetRectangleSegments(pline);
				if (segments != null) {
					bool isRectangle = true;
					Vector3d dir1 = segments[0].Direction;
					if (!dir1.IsParallelTo(segments[2].Direction)) isRectangle = false;
					Vector3d dir2 = segments[1].Direction;
					if (!dir2.IsParallelTo(segments[3].Direction)) isRectangle = false;
					if (!segments[0].Direction.IsPerpendicularTo(segments[1].Direction)) isRectangle = false;
					if (isRectangle) return pline;
					else return null;
				}
				else return null;
			}
			else if (picked is Circle) return picked as Circle;
			else return null;
		}

		/// <summary>
		/// Returns the four edges in vertex order for a straight-edged polyline with four vertices
		/// closed or five open, else null; in the closed case edge 3 is the closing edge. The
		/// (i+1)%4, (i+2)%4 and (i+3)%4 neighbour indices used by the search helpers rely on this
		/// order.
		/// </summary>
		private static LineSegment3d[] GetRectangleSegments(Polyline pline) {
			LineSegment3d[] segments = null;
			if (pline.IsOnlyLines) {
				if ((pline.NumberOfVertices == 5 && pline.Closed == false) || (pline.NumberOfVertices == 4 && pline.Closed == true)) {
					segments = new LineSegment3d[4];
					for (int i = 0; i < 4; i++) {
						segments[i] = pline.GetLineSegmentAt(i);
					}
				}
			}
			return segments;
		}

		/// <summary>
		/// Unsigned bulge for the arc from point1 to point2 around center: the angle between the
		/// radii, 0 to π, is quartered and its tangent taken, so 90° gives about 0.414 and 180°
		/// gives 1; callers supply the sign.
		/// </summary>
		private static double GetAbsBulgeForArc(Point3d point1, Point3d point2, Point3d center) {
			Vector3d dir1 = point1 - center;
			Vector3d dir2 = point2 - center;
			double ang = dir1.GetAngleTo(dir2);
			return Math.Tan(ang / 4);
		}

		#endregion
	}
}
