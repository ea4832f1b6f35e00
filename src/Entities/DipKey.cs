using System;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Telrarex.Properties;

namespace Telrarex.Entities
{
	/// <summary>
	/// Знак уклона.
	/// </summary>
	/// Над базовой линией (касательной к кривой в точке PointOnCurve) выводится значение
	/// уклона этой линии в выбранных единицах. На плане значение стоит над стрелкой,
	/// направленной в сторону уклона, иначе перед значением ставится знак уклона,
	/// острый угол которого направлен в сторону уклона.
	public class DipKey : TextualLeader, IDipKey
	{
		/// <summary>
		/// Формат числа в значении уклона
		/// </summary>
		private const string ValueFormat = "{0:0.###}";

		private Point3d _pointOnCurve;
		private Vector3d _baselineDirection = Vector3d.XAxis;
		private bool _isOnPlan;
		private DipKeyUnits _units;

		#region constructors

		public DipKey(Entity acadEnt)
			: base(acadEnt)
		{
		}

		internal DipKey(Entity acadEnt, Overrule overrule)
			: base(acadEnt, overrule)
		{
		}

		#endregion

		#region x-properties

		/// <summary>
		/// Точка на кривой, через которую проходит базовая линия
		/// </summary>
		[XProperty(1010)]
		public Point3d PointOnCurve
		{
			get { OnProperty(); return _pointOnCurve; }
			set { OnProperty(); _pointOnCurve = value; }
		}

		/// <summary>
		/// Направление базовой линии (касательной к кривой)
		/// </summary>
		public Vector3d BaselineDirection
		{
			get { OnProperty(); return _baselineDirection; }
			set { OnProperty(); _baselineDirection = value; }
		}

		/// <summary>
		/// Направление базовой линии в XData (вектор хранится как точка)
		/// </summary>
		[XProperty(1010)]
		private Point3d BaselineDirectionXData
		{
			get { return Point3d.Origin + BaselineDirection; }
			set { BaselineDirection = value.GetAsVector(); }
		}

		/// <summary>
		/// Знак на плане: значение над стрелкой
		/// </summary>
		[XProperty(1071, false)]
		public bool IsOnPlan
		{
			get { OnProperty(); return _isOnPlan; }
			set { OnProperty(); _isOnPlan = value; }
		}

		/// <summary>
		/// Единицы значения уклона
		/// </summary>
		[XProperty(1071, DipKeyUnits.Ratio)]
		public DipKeyUnits Units
		{
			get { OnProperty(); return _units; }
			set { OnProperty(); _units = value; }
		}

		#endregion

		public double ArrowHeadSize
		{
			get { return BaseEntity.ArrowSize; }
			set
			{
				if (value < 0)
					throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);

				BaseEntity.ArrowSize = value;
			}
		}

		/// <summary>
		/// Уклон базовой линии: отношение превышения к заложению
		/// </summary>
		public double GradientValue
		{
			get
			{
				Vector2d v2 = BaselineDirection.Convert2d(BaseEntity.GetPlane());
				if (Math.Abs(v2.Y) <= Tolerance.Global.EqualVector * v2.Length)
					return 0;
				if (Math.Abs(v2.X) <= Tolerance.Global.EqualVector * v2.Length)
					return double.PositiveInfinity;
				return Math.Abs(v2.Y / v2.X);
			}
		}

		/// <summary>
		/// Текст значения уклона в выбранных единицах
		/// </summary>
		internal string GetValueText()
		{
			double value = GradientValue;
			IDipKeyStyle style = Style as IDipKeyStyle;
			CultureInfo culture = GetCultureInfo(style != null ? style.DecimalSeparator : null);
			switch (Units)
			{
				case DipKeyUnits.Ratio:
					if (value <= double.Epsilon)
						return string.Format(culture, ValueFormat, 0.0);
					return "1:" + string.Format(culture, ValueFormat, 1.0 / value);
				case DipKeyUnits.Percent:
					return string.Format(culture, ValueFormat, value * 100) + "%";
				case DipKeyUnits.Permille:
					return string.Format(culture, ValueFormat, value * 1000) + "\\U+2030";
				case DipKeyUnits.Degree:
					return string.Format(culture, ValueFormat, Math.Atan(value) * 180 / Math.PI) + "%%d";
				default:
					return string.Format(culture, ValueFormat, value);
			}
		}

		/// <summary>
		/// Спроецировать точку подписи на базовую линию
		/// </summary>
		public void CalcProjectionPoint()
		{
			Point3d ptOnCurve = PointOnCurve;
			Vector3d dir = BaselineDirection;
			if (!dir.IsZeroLength())
			{
				dir = dir.GetNormal();
				ContentsPosition = ptOnCurve + dir * dir.DotProduct(ContentsPosition - ptOnCurve);
			}
			// линия выноски MLeader идёт от точки на кривой к подписи
			FirstConnectionPoint = ptOnCurve;
		}

		/// <summary>
		/// Касательная к кривой в ближайшей к указанной точке
		/// </summary>
		/// <param name="curve">Кривая</param>
		/// <param name="pickedPoint">Указанная точка</param>
		/// <param name="pointOnCurve">Ближайшая к указанной точка кривой</param>
		/// <returns>Единичный вектор касательной</returns>
		public static Vector3d GetTangentLineAtPickedPoint(DBObject curve, Point3d pickedPoint, out Point3d pointOnCurve)
		{
			Curve c = curve as Curve;
			if (c == null)
				throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);

			pointOnCurve = c.GetClosestPointTo(pickedPoint, false);
			Vector3d tangent = c.GetFirstDerivative(pointOnCurve);
			return tangent.IsZeroLength() ? tangent : tangent.GetNormal();
		}

		#region overrides

		public override string EntityName
		{
			get { return Resources.DipMark; }
		}

		public override Guid GetClassID()
		{
			return new Guid("B3E8F5A2-7D14-4C69-A0F1-2E6D9C8B5A73");
		}

		public override bool WorldDraw(WorldDraw wd)
		{
			wd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
			Plane plane = BaseEntity.GetPlane();
			Vector3d dipDir = GetDipDirection(plane);
			TextBlockHelper tbHelper = GetTextBlockHelper(dipDir, plane);

			if (BaseEntity.ContentType == ContentType.MTextContent)
				tbHelper.CommonDraw(wd);

			if (IsOnPlan)
			{
				ArrowHelper arrowHelper = GetArrowHelper(tbHelper, dipDir, plane);
				if (arrowHelper != null)
					arrowHelper.CommonDraw(wd);
			}
			else
			{
				Point3d[] sign = GetSignPoints(tbHelper, dipDir, plane);
				wd.Geometry.Polyline(new Point3dCollection(sign), plane.Normal, new IntPtr(-1));
			}
			return true;
		}

		public override void Explode(DBObjectCollection entitySet)
		{
			Plane plane = BaseEntity.GetPlane();
			Vector3d dipDir = GetDipDirection(plane);
			TextBlockHelper tbHelper = GetTextBlockHelper(dipDir, plane);
			tbHelper.Explode(entitySet);

			if (IsOnPlan)
			{
				ArrowHelper arrowHelper = GetArrowHelper(tbHelper, dipDir, plane);
				if (arrowHelper != null)
					arrowHelper.Explode(entitySet);
			}
			else
			{
				Point3d[] sign = GetSignPoints(tbHelper, dipDir, plane);
				for (int i = 1; i < sign.Length; i++)
				{
					Line line = new Line(sign[i - 1], sign[i]);
					line.SetPropertiesFrom(BaseEntity);
					entitySet.Add(line);
				}
			}
		}

		public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
		{
			grips.Add(new TelrarexGripData { Id = 0, GripPoint = PointOnCurve });
			grips.Add(new TelrarexGripData { Id = 1, GripPoint = ContentsPosition });
		}

		public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
		{
			foreach (TelrarexGripData g in grips)
			{
				switch (g.Id)
				{
					case 0:
						PointOnCurve += offset;
						break;
					case 1:
						ContentsPosition += offset;
						break;
				}
			}
			// подпись остаётся на базовой линии
			CalcProjectionPoint();
			SaveXProp();
		}

		public override void TransformBy(Matrix3d transform)
		{
			base.TransformBy(transform);
			PointOnCurve = transform * PointOnCurve;
			Vector3d dir = transform * BaselineDirection;
			BaselineDirection = dir.IsZeroLength() ? dir : dir.GetNormal();
			SaveXProp();
		}

		#endregion

		#region Internal help methods

		/// <summary>
		/// Направление уклона вдоль базовой линии: вниз по оси Y плоскости,
		/// у горизонтальной линии - по оси X
		/// </summary>
		private Vector3d GetDipDirection(Plane plane)
		{
			Vector3d dir = BaselineDirection;
			if (dir.IsZeroLength())
				return new Vector3d(plane, Vector2d.XAxis).GetNormal();

			dir = dir.GetNormal();
			Vector2d v2 = dir.Convert2d(plane);
			bool bHorizontal = Math.Abs(v2.Y) <= Tolerance.Global.EqualVector * v2.Length;
			if ((!bHorizontal && v2.Y > 0) || (bHorizontal && v2.X < 0))
				dir = -dir;
			return dir;
		}

		/// <summary>
		/// Полка со значением уклона от точки подписи в сторону уклона
		/// </summary>
		private TextBlockHelper GetTextBlockHelper(Vector3d dipDir, Plane plane)
		{
			TextBlockHelper tbHelper = implGetTextBlockHelper(false, GetValueText(), string.Empty);
			tbHelper.Rotation = dipDir.Convert2d(plane).Angle;
			return tbHelper;
		}

		/// <summary>
		/// Стрелка на конце полки, направленная в сторону уклона
		/// </summary>
		private ArrowHelper GetArrowHelper(TextBlockHelper tbHelper, Vector3d dipDir, Plane plane)
		{
			double arrowSize = ArrowHeadSize * OverallScale;
			if (arrowSize <= 0)
				return null;

			Point3d ptHead = tbHelper.GetEndPoint();
			return new ArrowHelper()
			{
				Owner = BaseEntity,
				ArrowType = ArrowHeadType.Arrow,
				Plane = plane,
				ArrowSize = arrowSize,
				HideWhenClipped = false,
				HeadPoint = ptHead,
				TailPoint = ptHead - dipDir * arrowSize
			};
		}

		/// <summary>
		/// Знак уклона перед значением (по ходу чтения): катет вдоль полки и
		/// наклонная сторона, острый угол между ними направлен в сторону уклона
		/// </summary>
		private Point3d[] GetSignPoints(TextBlockHelper tbHelper, Vector3d dipDir, Plane plane)
		{
			double n = OverallScale * new Vector3d(plane, Vector2d.XAxis).Length;
			double length = (ArrowHeadSize > 0 ? ArrowHeadSize : TextHeight) * n;
			double height = length * Math.Tan(Math.PI / 6);

			// текст читается вдоль уклона или навстречу ему
			bool bReversed = Math.Cos(tbHelper.Rotation) < 0;
			Vector3d vRead = bReversed ? -dipDir : dipDir;
			Vector3d vUp = vRead.RotateBy(Math.PI / 2, plane.Normal);
			Point3d ptReadStart = bReversed ? tbHelper.GetEndPoint() : ContentsPosition;

			Point3d ptApex = bReversed ? ptReadStart + dipDir * length : ptReadStart;
			Point3d ptBase = bReversed ? ptReadStart : ptReadStart - dipDir * length;
			return new Point3d[] { ptBase + vUp * height, ptApex, ptBase };
		}

		#endregion
	}
}
