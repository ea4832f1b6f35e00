/*
 * Turns a polyline into a boundary symbol of one of five kinds: boundary hatching, ground
 * boundary, hatch strip, thermal insulation or waterproofing. BoundaryType chooses the kind, and
 * the size, step and angle values travel as XProperty-tagged properties. WorldDraw explodes the
 * entity into temporary entities and draws them. Explode copies the base polyline and adds
 * geometry offset by height times StripeDirection, using PolylineHelper.DrawOffsetForm and a
 * per-segment drawer. An extra grip sits beside the first segment; dragging it across that
 * segment, or mirroring the entity, flips StripeDirection.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Telrarex.Properties;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using ArgumentException = System.ArgumentException;


namespace Telrarex.Entities {
	/// <summary>
	/// Граничная форма.
	/// </summary>
	public class BoundingForm : ExactWrapper<Polyline>, IBoundingForm, IMoniker {

		#region Private Constants

		/// <summary>
		/// Multipliers for the thermal-insulation drawing. The default StepCoefficient of 1.5 gives
		/// a wave period of 15 units and the default BulgeCoefficient of 0.2 gives a loop radius of
		/// 2, both before the overall scale is applied.
		/// </summary>
		private const int STEPMULTIPLIER = 10;
		private const int BULGEMULTIPLIER = 10;
		#endregion // Private Constants

		#region Private fields

		private BoundingFormType m_boundaryType;
		private HatchPattern m_hatchPattern;
		private double m_stripeHeight;
		private double m_stripeStep;
		private double m_elementHeight;
		private double m_stepCoefficient;
		private double m_bulgeCoefficient;
		private double m_stripeLength;
		private double m_spaceLength;
		private double m_lineWidth;
		private double m_hatchStripeHeight;
		private double m_hatchStripeStep;
		private double m_hatchStripeAngle;
		private double m_groundStripeHeight;
		private double m_groundStripeStep;
		private double m_groundStripeAngle;
		/// <summary>
		/// Used as a signed multiplier (the XProperty value is -1). Drawers offset by -height *
		/// m_stripeDirection, so -1 puts the symbol on the positive ortho side.
		/// </summary>
		private int m_stripeDirection;

		#endregion // Private fields

		#region Constructors

		/// <summary>
		/// Конструктор класса Граничная форма.
		/// </summary>
		/// <param name="acadEnt">Полилиния AutoCAD.</param>
		public BoundingForm(Entity acadEnt)
			: base(acadEnt) { }

		public BoundingForm(Entity acadEnt, Overrule overrule)
			: base(acadEnt, overrule) { }
		#endregion // Constructors

		#region Overrides

		/// <summary>
		/// The display name follows the stored kind, and any value not listed (including Wrong)
		/// falls back to the generic BoundingForm resource.
		/// </summary>
		public override string EntityName {
			get {
				switch (BoundaryType) {
					case BoundingFormType.BoundaryHatching:
						return Resources.BoundingForming;
					case BoundingFormType.GroundBoundary:
						return Resources.GroundBoundary;
					case BoundingFormType.HatchStrip:
						return Resources.HatchStrip;
					case BoundingFormType.ThermoInsulation:
						return Resources.ThermoInsulation;
					case BoundingFormType.Waterproofing:
						return Resources.Waterproofing;
					default:
						return Resources.BoundingForm;
				}
			}
		}
		#endregion // Overrides

		#region Properties

		/// <summary>
		/// Shared by every instance and not tied to one object. The BoundaryType setter overwrites
		/// it.
		/// </summary>
		public static BoundingFormType BoundingFormType = BoundingFormType.BoundaryHatching;

		#region Gets and Sets from XRecords
		/// <summary>
		/// Тип контурной штриховки.
		/// </summary>
		[XProperty(1070, BoundingFormType.BoundaryHatching)]
		public BoundingFormType BoundaryType {
			get {
				OnProperty();
				return m_boundaryType;
			}
			// The shared static is updated only when the type stored before this assignment is not
			// Wrong. The instance field is always overwritten.
			set {
				OnProperty();
				// Люди не работают без дефолта
				if (m_boundaryType != BoundingFormType.Wrong) {
					BoundingFormType = value;
				}
				m_boundaryType = value;
			}
		}

		/// <summary>
		/// Паттерн патча.
		/// </summary>
		[XProperty(1070, HatchPattern.Ansi31)]
		public HatchPattern HatchPattern {
			get {
				OnProperty();
				return m_hatchPattern;
			}
			set {
				OnProperty();
				m_hatchPattern = value;
			}
		}
		/// <summary>
		/// Maps the enum to an AutoCAD hatch pattern name. Any value not listed returns ANSI31, the
		/// same as the Ansi31 case.
		/// </summary>
		public String HatchPatternName {
			get {
				switch (this.HatchPattern) {
					case (HatchPattern.Ansi31):
						return "ANSI31";
					case (HatchPattern.Ansi32):
						return "ANSI32";
					case (HatchPattern.Ansi34):
						return "ANSI34";
					case (HatchPattern.Ansi37):
						return "ANSI37";
					case (HatchPattern.Angle):
						return "ANGLE";
					case (HatchPattern.Dots):
						return "DOTS";
					case (HatchPattern.Net):
						return "NET";
					case (HatchPattern.Solid):
						return "SOLID";
					case (HatchPattern.ArB816):
						return "AR-B816";
					case (HatchPattern.ArConc):
						return "AR-CONC";
					case (HatchPattern.ArSand):
						return "AR-SAND";
					case (HatchPattern.ArHbone):
						return "AR-HBONE";
					case (HatchPattern.Earth):
						return "EARTH";
					case (HatchPattern.GOSTGround):
						return "GOST_GROUND";
					case (HatchPattern.Gravel):
						return "GRAVEL";
				}
				return "ANSI31";
			}
		}
		// Работа с высотами и шагами патчей по взаи
		// м.	
		public double StripeHeightForPalette {
			// Routes the palette's single height field to the field of the current kind.
			// ThermoInsulation, Waterproofing and any other kind read 0.
			get {OnProperty();

				switch (BoundaryType) {
					case (BoundingFormType.BoundaryHatching):
						return m_hatchStripeHeight;
					case (BoundingFormType.GroundBoundary):
						return m_groundStripeHeight;
					case (BoundingFormType.HatchStrip):
						return m_stripeHeight;
					case(BoundingFormType.ThermoInsulation):
						break;
				}
			
			return 0;}
			// A value of zero or less throws before the kind is checked, even for kinds that then
			// discard the value.
			set {
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				switch (BoundaryType) {
					case (BoundingFormType.BoundaryHatching):
						m_hatchStripeHeight = value;
						return;
					case (BoundingFormType.GroundBoundary):
						m_groundStripeHeight = value;
						return;
					case (BoundingFormType.HatchStrip):
						m_stripeHeight = value;
						return;
					case (BoundingFormType.ThermoInsulation):
						break;
				}
			}
		}
		/// <summary>
		/// Same routing as StripeHeightForPalette, but for the step fields.
		/// </summary>
		public double StripeStepForPalette {
			get {
				OnProperty();
				switch (BoundaryType) {
					case (BoundingFormType.BoundaryHatching):
						return m_hatchStripeStep;
					case (BoundingFormType.GroundBoundary):
						return m_groundStripeStep;
					case (BoundingFormType.HatchStrip):
						return m_stripeStep;
					case (BoundingFormType.ThermoInsulation):
						break;
				}
				return 0;
			}
			set {
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				switch (BoundaryType) {
					case (BoundingFormType.BoundaryHatching):
						m_hatchStripeStep = value;
						return;
					case (BoundingFormType.GroundBoundary):
						m_groundStripeStep = value;
						return;
					case (BoundingFormType.HatchStrip):
						m_stripeStep= value;
						return;
					case (BoundingFormType.ThermoInsulation):
						break;
				}
				
			}
		}
		/// <summary>
		/// Only hatching and ground boundary carry an angle. Other kinds read 0 and silently ignore
		/// writes, and no range check is done.
		/// </summary>
		public double StripeAngleForPalette {
			get {
				OnProperty();
				switch (BoundaryType) {
					case (BoundingFormType.BoundaryHatching):
						return m_hatchStripeAngle;
					case (BoundingFormType.GroundBoundary):
						return m_groundStripeAngle;
				}
				return 0;
			}
			set {OnProperty();
				switch (BoundaryType) {
					case (BoundingFormType.BoundaryHatching):
						m_hatchStripeAngle = value;
						return;
					case (BoundingFormType.GroundBoundary):
						m_groundStripeAngle = value;
						return;
				}
			}
		}
		// Работа с высотами и шагами патчей по взаи
		// м.

		/// <summary>
		/// Высота штриха.
		/// </summary>
		[XProperty(1040, 10d)]
		public double StripeHeight {
			get {
				OnProperty();
				return m_stripeHeight;
			}
			set {
				OnProperty();
				m_stripeHeight = value;
			}
		}
		/// <summary>
		/// Each Scaled* property multiplies the stored value by _overallScale. Drawing and grip
		/// placement use these, while the validity checks in Explode use the unscaled values.
		/// </summary>
		private double ScaledStripeHeight {
			get { return m_stripeHeight * _overallScale; }
		}

		/// <summary>
		/// Шаг растяжки штриха.
		/// </summary>
		[XProperty(1040, 5d)]
		public double StripeStep {
			get {
				OnProperty();
				return m_stripeStep;
			}
			set {
				OnProperty();
				m_stripeStep = value;
			}
		}
		private double ScaledStripeStep {
			get { return m_stripeStep * _overallScale; }
		}

		/// <summary>
		/// Высота элемента.
		/// </summary>
		[XProperty(1040, 10d)]
		public double ElementHeight {
			get {
				OnProperty();
				return m_elementHeight;
			}
			set {
				// The check runs before OnProperty, so an invalid value throws without that call
				// being made.
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				m_elementHeight = value;
			}
		}
		private double ScaledElementHeight {
			get { return m_elementHeight * _overallScale; }
		}

		/// <summary>
		/// Коэффициент шага растяжки.
		/// </summary>
		[XProperty(1040, 1.5)]
		public double StepCoefficient {
			get {
				OnProperty();
				return m_stepCoefficient;
			}
			set {
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				m_stepCoefficient = value;
			}
		}
		/// <summary>
		/// The scaled coefficient is multiplied again by STEPMULTIPLIER in DrawThermoSegment, so
		/// the final period is coefficient × scale × 10.
		/// </summary>
		private double ScaledStepCoefficient {
			get { return m_stepCoefficient * _overallScale; }
		}

		/// <summary>
		/// Коэффициент величины выпуклости.
		/// </summary>
		[XProperty(1040, 0.2)]
		public double BulgeCoefficient {
			get {
				OnProperty();
				return m_bulgeCoefficient;
			}
			set {
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				m_bulgeCoefficient = value;
			}
		}
		private double ScaledBulgeCoefficient {
			get { return m_bulgeCoefficient * _overallScale; }
		}

		/// <summary>
		/// Длина штриха.
		/// </summary>
		[XProperty(1040, 8d)]
		public double StripeLength {
			get {
				OnProperty();
				return m_stripeLength;
			}
			set {
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				m_stripeLength = value;
			}
		}
		private double ScaledStripeLength {
			get { return m_stripeLength * _overallScale; }
		}

		/// <summary>
		/// Длина просвета.
		/// </summary>
		[XProperty(1040, 6d)]
		public double SpaceLength {
			get {
				OnProperty();
				return m_spaceLength;
			}
			set {
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				m_spaceLength = value;
			}
		}
		private double ScaledSpaceLength {
			get { return m_spaceLength * _overallScale; }
		}

		/// <summary>
		/// Ширина линии.
		/// </summary>
		[XProperty(1040, 2d)]
		public double LineWidth {
			get {
				OnProperty();
				return m_lineWidth;
			}
			set {
				if (value <= 0) throw new Exception(ErrorStatus.InvalidInput);
				OnProperty();
				m_lineWidth = value;
			}
		}
		private double ScaledLineWidth {
			get { return m_lineWidth * _overallScale; }
		}

		/// <summary>
		/// Высота штриха контурной штриховки.
		/// </summary>
		[XProperty(1040, 4d)]
		public double HatchStripeHeight {
			get {
				OnProperty();
				return m_hatchStripeHeight;
			}
			set {
				OnProperty();
				m_hatchStripeHeight = value;
			}
		}
		private double ScaledHatchStripeHeight {
			get { return m_hatchStripeHeight * _overallScale; }
		}

		/// <summary>
		/// Шаг растяжки штриха контурной штриховки.
		/// </summary>
		[XProperty(1040, 4.5)]
		public double HatchStripeStep {
			get {
				OnProperty();
				return m_hatchStripeStep;
			}
			set {
				OnProperty();
				m_hatchStripeStep = value;
			}
		}
		private double ScaledHatchStripeStep {
			get { return m_hatchStripeStep * _overallScale; }
		}

		/// <summary>
		/// Угол паттерна.
		/// </summary>
		[XProperty(1040, 0)]
		public double HatchStripeAngle {
			get {
				OnProperty();
				return m_hatchStripeAngle;
			}
			set {
				OnProperty();
				m_hatchStripeAngle = value;
			}
		}

		/// <summary>
		/// высота штриха контурной штриховки.
		/// </summary>
		[XProperty(1040, 4d)]
		public double GroundStripeHeight {
			get {
				OnProperty();
				return m_groundStripeHeight;
			}
			set {
				OnProperty();
				m_groundStripeHeight = value;
			}
		}
		private double ScaledGroundStripeHeight {
			get { return m_groundStripeHeight * _overallScale; }
		}

		/// <summary>
		/// Шаг растяжки штриха контурной штриховки.
		/// </summary>
		[XProperty(1040, 4.5)]
		public double GroundStripeStep {
			get {
				OnProperty();
				return m_groundStripeStep;
			}
			set {
				OnProperty();
				m_groundStripeStep = value;
			}
		}
		private double ScaledGroundStripeStep {
			get { return m_groundStripeStep * _overallScale; }
		}

		/// <summary>
		/// Угол паттерна.
		/// </summary>
		[XProperty(1040, 0)]
		public double GroundStripeAngle {
			get {
				OnProperty();
				return m_groundStripeAngle;
			}
			set {
				OnProperty();
				m_groundStripeAngle = value;
			}
		}

		/// <summary>
		/// Направление штриха относительно внешнего контура.
		/// </summary>
		[XProperty(1071, -1)]
		public int StripeDirection {
			// DrawHatch, DrawStripes, DrawThermoInsulation, DrawHydroInsulation, the grip and
			// TransformBy all read this sign, so changing it moves the whole symbol to the other
			// side of the base polyline.
			get {
				OnProperty();
				return m_stripeDirection;
			}
			set {
				OnProperty();
				m_stripeDirection = value;
			}
		}
		#endregion // Gets and Sets from XRecords
		#endregion // Properties

		#region Methods

		/// <summary>
		/// Возвращает <see cref="Guid"/> класса.
		/// </summary>
		/// <returns><see cref="Guid"/> класса.</returns>
		public override Guid GetClassID() {
			// Returns a constant, so every instance reports the same class ID.
			return new Guid("EB4D64BF-464A-4E1A-83C7-A4346BCB3790");
		}

		#region Grip Points
		public override void GetGripPoints (
			GripDataCollection grips,
			double curViewUnitSize,
			int gripSize,
			Vector3d curViewDir,
			GetGripPointsFlags bitFlags) {
			// Base grips are added first. The extra grip is appended with Id 0, which
			// MoveGripPointsAt uses to tell it apart.
			base.GetGripPoints(grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
			Vector3d direction;
			Point3d extraGripPoint = GetExtraGripPoint(out direction);
			// Direction is the negated offset direction, so it points from the grip back toward
			// the base polyline.
			var gripData = new TelrarexDirectedGripData {
				GripPoint = extraGripPoint,
				Id = 0,
				Direction = -direction
			};
			grips.Add(gripData);
		}

		private Point3d GetExtraGripPoint (out Vector3d direction) {
			// Kinds not listed keep height 0, which puts the grip directly on the base polyline.
			double height = 0;
			switch (BoundaryType) {
				case BoundingFormType.BoundaryHatching:
					height = ScaledHatchStripeHeight;
					break;
				case BoundingFormType.GroundBoundary:
					height = ScaledGroundStripeHeight;
					break;
				case BoundingFormType.HatchStrip:
					height = ScaledStripeHeight;
					break;
				case BoundingFormType.ThermoInsulation:
					height = ScaledElementHeight;
					break;
				case BoundingFormType.Waterproofing:
					height = ScaledLineWidth;
					break;
			}
			// Очень странно и нелогично, но компилятор жалуется, что
			// переменная может быть не присвоенной, хотя возврат
			// существует только в одном месте.
			Point3d result = new Point3d();
			direction = new Vector3d();
			Curve2d segment;
			// If the returned index is not below the segment count, the method returns the default
			// origin point with a zero direction.
			int segmentIndex = PolylineHelper.GetSegment(BaseEntity, 0, out segment);
			if(segmentIndex >= PolylineHelper.GetSegmentsNumber(BaseEntity)) return result;
			var segmentType = BaseEntity.GetSegmentType(segmentIndex);
			// For an arc, the tangent crossed with the normal gives the side vector. It is
			// negated, normalised to unit length, then signed by StripeDirection.
			if (segmentType == SegmentType.Arc) {
				var arc = BaseEntity.GetArcSegmentAt(segmentIndex);
				double length = arc.GetLength(arc.StartAngle, arc.EndAngle, 0);
				// GetPointAtDist measures from the polyline start, so this is the point at half
				// this segment's length from the start of the polyline.
				result = BaseEntity.GetPointAtDist(length / 2);
				direction = -(arc.GetTangent(result).Direction.CrossProduct(BaseEntity.Normal));
				direction = direction / direction.Length * StripeDirection;
			}
			else if(segmentType == SegmentType.Line) {
				var line = BaseEntity.GetLineSegmentAt(segmentIndex);
				double length = line.Length;
				result = BaseEntity.GetPointAtDist(length / 2);
				// Line.Direction is a unit vector perpendicular to the normal, so the cross
				// product is already unit length and needs no normalising.
				direction = line.Direction.CrossProduct(BaseEntity.Normal) * StripeDirection;
			}
			
			// Example: midpoint (5,0), direction (0,1) and scaled height 4 give a grip at (5,4).
			return result + direction*height;
		}

		public override void MoveGripPointsAt (GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags) {
			// Collects the grips that are handled by the base class rather than here.
			var newGrips = new GripDataCollection();
			foreach (GripData item in grips) {
				TelrarexGripData data = null;
				if (item is TelrarexGripData) data = item as TelrarexGripData;
				// Grips that are not TelrarexGripData are forwarded unchanged to the base
				// implementation.
				if (data == null) { newGrips.Add(item); continue; }
				// Telrarex grips other than Id 0 are neither handled here nor forwarded.
				if (data.Id != 0) continue;
				// A zero offset cannot cross the segment, so it is skipped.
				if (offset.IsZeroLength()) continue;
				
				Curve2d segment;
				int segmentIndex = PolylineHelper.GetSegment(BaseEntity, 0, out segment);
				if(segmentIndex >= PolylineHelper.GetSegmentsNumber(BaseEntity)) continue;
				var segmentType = BaseEntity.GetSegmentType(segmentIndex);
				bool flip = false;
				if (segmentType == SegmentType.Arc) {
					var arc = BaseEntity.GetArcSegmentAt(segmentIndex);
					// The test segment runs from the grip point along the offset vector. A
					// non-empty intersection means the drag crossed the first segment.
					var point = arc.IntersectWith(new LineSegment3d(data.GripPoint, offset));
					if (point != null && point.Length != 0) {
						flip = true;
					}
				}
				else if (segmentType == SegmentType.Line) {
					var line = BaseEntity.GetLineSegmentAt(segmentIndex);
					var point = line.IntersectWith(new LineSegment3d(data.GripPoint, offset));
					if (point != null && point.Length != 0) {
						flip = true;
					}
				}
				if (flip) {
					// Flipping the sign moves the symbol to the side the grip was dragged to, and
					// SaveXProp writes the new value right away.
					StripeDirection = -StripeDirection;
					SaveXProp();
				}
			}
			// The base call is skipped when only the extra grip was moved, which leaves the
			// polyline itself unchanged.
			if(newGrips.Count > 0)
				base.MoveGripPointsAt(newGrips, offset, bitFlags);
		}

		#endregion // Grip Points


		/// <summary>
		/// Преобразование геометрии объекта.
		/// </summary>
		/// <param name="transform">Матрица трансформации.</param>
		public override void TransformBy(Matrix3d transform) {
			base.TransformBy(transform);
			// A negative determinant means the matrix mirrors the entity, which swaps left and
			// right. Negating StripeDirection keeps the symbol on the same geometric side.
			if (transform.GetDeterminant() < 0) {
				StripeDirection = -StripeDirection;
				SaveXProp();
			}

		}

		/// <summary>
		/// Отрисовка примитива.
		/// </summary>
		/// <param name="wd">Отрисовщик примитивов.</param>
		/// <returns><see langword="true"/> в случае успеха.</returns>
		public override bool WorldDraw(WorldDraw wd) {
			using (var entitySet = new DBObjectCollection()) {
				// All drawn pieces share selection marker 1.
				wd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
				// Explode builds temporary entities. Each one is drawn and then disposed, so none
				// of them outlive this call.
				Explode(entitySet);

				foreach (Drawable entity in entitySet) {
					entity.WorldDraw(wd);
					entity.Dispose();
				}
			}
			return true;
		}

		#region Explode

		private void DrawThermoInsulation(DBObjectCollection entitySet, double height) {
			// The offset is signed so that StripeDirection -1 gives a positive offset along the
			// ortho vector.
			var offset = -height * StripeDirection;
			var newVertices = new BulgeVertexCollection();
			PolylineHelper.DrawOffsetForm(entitySet, BaseEntity, offset, newVertices, DrawThermoSegment);
			Polyline newPoly = PolylineHelper.ConstructPolylineFromBulgeVertexCollection(BaseEntity, newVertices);
			entitySet.Add(newPoly);
		}

		private void DrawHatch(DBObjectCollection entitySet, string hatchPattern, double height, double angle, double step) {
			var offset = -height * StripeDirection;
			// The hatch boundary starts with the base polyline reversed. DrawOffsetForm then
			// appends the offset side to the same loop.
			HatchLoop loop = PolylineHelper.AddReversePolylineToHatchLoop(BaseEntity);
			PolylineHelper.DrawOffsetForm(entitySet, BaseEntity, offset, loop.Polyline);
			// The final vertex at the base end point closes the loop back to where the reversed
			// polyline began.
			loop.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, BaseEntity.EndPoint), 0));
			PolylineHelper.DrawHatchInArea(BaseEntity, entitySet, loop, hatchPattern, step, angle);
		}

		private void DrawStripes(DBObjectCollection entitySet, double height) {
			var offset = -height * StripeDirection;
			var newVertices = new BulgeVertexCollection();
			PolylineHelper.DrawOffsetForm(entitySet, BaseEntity, offset, newVertices, DrawStripesSegment);
			Polyline newPoly = PolylineHelper.ConstructPolylineFromBulgeVertexCollection(BaseEntity, newVertices);
			entitySet.Add(newPoly);
		}

		private void DrawHydroInsulation(DBObjectCollection entitySet, double height) {
			var offset = -height * StripeDirection;
			var newVertices = new BulgeVertexCollection();
			PolylineHelper.DrawOffsetForm(entitySet, BaseEntity, offset, newVertices, DrawHydroSegment);
			Polyline newPoly = PolylineHelper.ConstructPolylineFromBulgeVertexCollection(BaseEntity, newVertices);
			entitySet.Add(newPoly);
		}

		private void DrawHydroSegment(
			DBObjectCollection entitySet,
			double startDist,
			double endDist,
			double offset,
			int segmentIndex) {
			// One round is one dash plus one gap. Example, at scale 1 with defaults 8 and 6: round
			// 14, so a 50-long segment has 3 full rounds and 8 left over.
			double stripeLength = ScaledStripeLength;
			double roundLength = stripeLength + ScaledSpaceLength;

			double totalRoundLength = endDist - startDist;
			if (totalRoundLength <= 0) return;
			long fullRoundsCount = (long)(totalRoundLength / roundLength);
			double oddLength = totalRoundLength - (fullRoundsCount * roundLength);

			double correctedStartOffset;
			// The leftover is split so the dashes sit centred on the segment. Example: leftover 8
			// is not greater than 8, so the start offset is (8+6)/2 = 7. Dashes fall at 7–15,
			// 21–29 and 35–43, leaving 7 at each end.
			if (oddLength > stripeLength) {
				correctedStartOffset = (oddLength - stripeLength) * 0.5;
			}
			else {
				correctedStartOffset = (oddLength + ScaledSpaceLength) * 0.5;
			}

			double currentDist = startDist + correctedStartOffset;
			
			// A dash is drawn only if it ends before endDist, so no dash runs past the segment
			// end.
			while (currentDist < (endDist - stripeLength)) {
				var startSegmentPoint = BaseEntity.GetPointAtDist(currentDist);
				var startPoint = startSegmentPoint;
				var orthoVecStart = PolylineHelper.GetOrthoAtPoint(BaseEntity, segmentIndex, startSegmentPoint);
				var trueStart = startSegmentPoint + orthoVecStart * offset;

				var trueStartRealWidth = trueStart;

				var endSegmentPoint = BaseEntity.GetPointAtDist(currentDist + stripeLength);
				var orthoVecEnd = PolylineHelper.GetOrthoAtPoint(BaseEntity, segmentIndex, endSegmentPoint);
				var trueEnd = endSegmentPoint + orthoVecEnd * offset;

				double bulge = 0;
				// On an arc segment, the dash's long edges get a bulge computed from the arc
				// centre, so they follow the curve. On a line the bulge stays 0.
				if (BaseEntity.GetSegmentType(segmentIndex) == SegmentType.Arc) {
					var arcCenter = BaseEntity.GetArcSegmentAt(segmentIndex).Center;
					int arcClockwise = PolylineHelper.IsArcClockwise(BaseEntity, segmentIndex);
					bulge = PolylineHelper.GetBulge(endSegmentPoint - arcCenter, startPoint - arcCenter, BaseEntity.Normal, arcClockwise);
				}

				// Closed quad: base start, offset start, offset end, base end, then back to start.
				// The bulge sits on the edge leaving the offset start, and its negation on the
				// edge leaving the base end, because that edge runs the other way.
				var outerHatch = new HatchLoop(HatchLoopTypes.Polyline);
				outerHatch.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
				outerHatch.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, trueStartRealWidth), bulge));
				outerHatch.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, trueEnd), 0));
				outerHatch.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, endSegmentPoint), -bulge));
				outerHatch.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
				PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, outerHatch);
				
				currentDist += roundLength;
			}
		}

		private void DrawThermoSegment(
			DBObjectCollection entitySet,
			double startDist,
			double endDist,
			double offset,
			int segmentIndex) {
			var thermoPolyline = new Polyline();
			Plane plane = BaseEntity.GetPlane();
			// Example at scale 1 with defaults: coef 15 and bulgeCoef 2. Each wave covers 15 along
			// the segment, and the first starts 3.75 in.
			double coef = ScaledStepCoefficient * STEPMULTIPLIER;
			double bulgeCoef = ScaledBulgeCoefficient * BULGEMULTIPLIER;
			int dirMult = -StripeDirection;
			// Waves are drawn only while a full period still fits before endDist.
			for (double i = startDist + coef/4; i < endDist- coef; i += (coef)) {
				var firstPoint = BaseEntity.GetPointAtDist(i);
				var secondPoint = BaseEntity.GetPointAtDist(i + (coef/2));
				var thirdPoint = BaseEntity.GetPointAtDist(i + coef);
				var orthoVec1 = PolylineHelper.GetOrthoAtPoint(BaseEntity, segmentIndex, firstPoint);
				var orthoVec2 = PolylineHelper.GetOrthoAtPoint(BaseEntity, segmentIndex, secondPoint);
				var orthoVec3 = PolylineHelper.GetOrthoAtPoint(BaseEntity, segmentIndex, thirdPoint);
				orthoVec1 *= dirMult;
				orthoVec2 *= dirMult;
				orthoVec3 *= dirMult;
				var newPoint1 = firstPoint + orthoVec1 * bulgeCoef;
				// The middle point sits at the offset depth minus the loop radius, so the curves
				// stay within |offset| of the base.
				var newPoint2 = secondPoint + orthoVec2 * (Math.Abs(offset) - bulgeCoef);
				var newPoint3 = thirdPoint + orthoVec3 * bulgeCoef;
				var initialVec1 = newPoint1.GetVectorTo(newPoint2) / 2;
				var temporaryPoint1 = newPoint1 + initialVec1;
				double k1, hValue;
				// When the loop radius is larger than half the distance between the two points, k1
				// is 0 and hValue is a straight-line fallback, which also keeps Asin in range.
				if (Math.Abs(bulgeCoef) > Math.Abs(initialVec1.Length)) {
					k1 = 0;
					hValue = (2*bulgeCoef) - (2* initialVec1.Length);
				}
				else {
					k1 = bulgeCoef/initialVec1.Length;
					hValue = Math.Sqrt(initialVec1.Length*initialVec1.Length - bulgeCoef*bulgeCoef);
				}
				// Otherwise the half-vector is rotated by asin(radius / half) and scaled to
				// sqrt(half² − radius²). Example on a straight segment with offset 10: vector
				// (7.5, 6), half ≈ 4.80, k1 ≈ 0.42, hValue ≈ 4.37.
				var additionalVec1 = initialVec1.RotateBy(dirMult*Math.Asin(k1), BaseEntity.Normal);
				additionalVec1 *= hValue / additionalVec1.Length;
				
				var initialVec2 = newPoint3.GetVectorTo(newPoint2)/2;
				var temporaryPoint2 = newPoint3 + initialVec2;
				var additionalVec2 = initialVec2.RotateBy(-dirMult*Math.Asin(k1), BaseEntity.Normal);
				additionalVec2 *= hValue / additionalVec2.Length;

				// finalPoint1 and finalPoint2 lie on either side of the first midpoint, and
				// finalPoint3 and finalPoint4 on either side of the second midpoint.
				var finalPoint1 = temporaryPoint1 - additionalVec1;
				var finalPoint2 = temporaryPoint1 + additionalVec1;
				var finalPoint3 = temporaryPoint2 + additionalVec2;
				var finalPoint4 = temporaryPoint2 - additionalVec2;

				var toFirstVertexVector = firstPoint - newPoint1;
				var toFinalPoint1Vector = finalPoint1 - newPoint1;
				// The bulges turn the edges between these points into arcs. bulge1 is reused for
				// the closing arc at finalPoint4 and bulge2 shapes the arc at the far side.
				double bulge1 = PolylineHelper.GetBulge(toFinalPoint1Vector, toFirstVertexVector, BaseEntity.Normal, -dirMult);

				toFirstVertexVector = finalPoint2 - newPoint2;
				toFinalPoint1Vector = finalPoint3 - newPoint2;
				double bulge2 = PolylineHelper.GetBulge(toFinalPoint1Vector, toFirstVertexVector, BaseEntity.Normal, dirMult);

				// Six vertices per wave, added in 2D plane coordinates of the base polyline's
				// plane.
				PolylineHelper.AddPointToPolyline(thermoPolyline, firstPoint.Convert2d(plane), bulge1);
				PolylineHelper.AddPointToPolyline(thermoPolyline, finalPoint1.Convert2d(plane), 0);
				PolylineHelper.AddPointToPolyline(thermoPolyline, finalPoint2.Convert2d(plane), bulge2);
				PolylineHelper.AddPointToPolyline(thermoPolyline, finalPoint3.Convert2d(plane), 0);
				PolylineHelper.AddPointToPolyline(thermoPolyline, finalPoint4.Convert2d(plane), bulge1);
				PolylineHelper.AddPointToPolyline(thermoPolyline, thirdPoint.Convert2d(plane), 0);
			}
			// Maps the 2D vertices back into world space on the base polyline's plane.
			thermoPolyline.TransformBy(Matrix3d.PlaneToWorld(plane));
			entitySet.Add(thermoPolyline);
		}

		private void DrawStripesSegment(
			DBObjectCollection entitySet,
			double startDist,
			double endDist,
			double offset,
			int segmentIndex) {
			// One straight stripe per step, starting a quarter step in. Example: step 5 over 0–20
			// gives stripes at 1.25, 6.25, 11.25 and 16.25.
			for (double i = startDist + ScaledStripeStep/4; i < endDist; i += ScaledStripeStep) {
				var start = BaseEntity.GetPointAtDist(i);

				var orthoVec = PolylineHelper.GetOrthoAtPoint(BaseEntity, segmentIndex, start);

				var calculatedEnd = start + orthoVec * offset;
				entitySet.Add(new Line(start, calculatedEnd));
			}
		}

		public override void Explode(DBObjectCollection entitySet) {
			// A polyline with no vertices produces nothing, not even the base copy.
			if (BaseEntity.NumberOfVertices == 0)
				return;
			// The base copy is always added first, so an early return below leaves only that copy
			// and skips the property copy at the end.
			AddBasePolylineToEntitySet(entitySet);
			var type = BoundaryType;
			switch (type) {
				case BoundingFormType.BoundaryHatching:
					// The validity checks use the unscaled properties, and the drawing uses the
					// scaled ones.
					if (HatchStripeHeight <= 0 ||
						HatchStripeStep <= 0)
						return;
					
					DrawHatch(entitySet, HatchPatternName, ScaledHatchStripeHeight, HatchStripeAngle, ScaledHatchStripeStep);
					break;
				case BoundingFormType.GroundBoundary:
					if (GroundStripeHeight <= 0 ||
						GroundStripeStep <= 0)
						return;

					// Ground boundary always uses the GOST_GROUND pattern, whatever HatchPattern
					// holds, and passes one tenth of the scaled step as the pattern scale.
					DrawHatch(entitySet, "GOST_GROUND", ScaledGroundStripeHeight, GroundStripeAngle, ScaledGroundStripeStep/10);
					break;
				case BoundingFormType.HatchStrip:
					if (StripeHeight <= 0 ||
						StripeStep <= 0)
						return;
					DrawStripes(entitySet, ScaledStripeHeight);
					break;
				case BoundingFormType.Waterproofing:
					if (LineWidth <= 0 ||
						StripeLength <= 0 ||
						SpaceLength <= 0)
						return;
					DrawHydroInsulation(entitySet, ScaledLineWidth);
					break;
				case BoundingFormType.ThermoInsulation:
					if (ElementHeight <= 0 ||
						StepCoefficient <= 0 ||
						BulgeCoefficient <= 0)
						return;
					DrawThermoInsulation(entitySet, ScaledElementHeight);
					break;
				default:
					break;
			}
			// Copies layer, colour and other entity properties from the base polyline onto every
			// object in the set, including any that were in it before this call.
			foreach (Object obj in entitySet)
				(obj as Entity).SetPropertiesFrom(BaseEntity);
		}

		private void AddBasePolylineToEntitySet(DBObjectCollection entitySet) {
			var newPoly = PolylineHelper.ConstructPolylineFromBasePolyline(BaseEntity);
			entitySet.Add(newPoly);
		}
		#endregion // Explode
		#endregion // Methods

		#region Static Methods

		/// <summary>
		/// The match is exact and case-sensitive, so for example "WaterProofing" is not matched.
		/// Anything unmatched gives BoundaryHatching.
		/// </summary>
		internal static BoundingFormType GetBoundingFormTypeFromInput(string input) {
			switch (input) {
				case "Waterproofing":
					return BoundingFormType.Waterproofing;
				case "Groundboundary":
					return BoundingFormType.GroundBoundary;
				case "Boundaryhatching":
					return BoundingFormType.BoundaryHatching;
				case "Thermoinsulation":
					return BoundingFormType.ThermoInsulation;
				case "Hatchstrip":
					return BoundingFormType.HatchStrip;
				default:
					return BoundingFormType.BoundaryHatching;
			}
		}
		#endregion // Static Methods




	}
}
