using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

using Telrarex.GripPoints;
using Telrarex.Helpers;
using Telrarex.Styles;

namespace Telrarex.Entities
{
	/// <summary>
	/// Выноска с тектовым лидером, имитирующая сечение, точнее узел.
	/// </summary>
	public class NodalSecantLeader : TextualLeader, INodalSecantLeader
	{
		/// <summary>
		/// Конструктор объекта-расширения
		/// для объекта AutoCAD.
		/// </summary>
		/// <param name="acadEnt">Объект AutoCAD,
		/// для которого создаётся объект-расширение.</param>
		public NodalSecantLeader(Entity acadEnt)
			: base(acadEnt)
		{
		}

		/// <summary>
		/// Конструктор объекта-расширения для объекта AutoCAD
		/// с переопределением поведения.
		/// </summary>
		/// <param name="acadEnt">Объект AutoCAD,
		/// для которого создаётся объект-расширение.</param>
		/// <param name="overrule">Переопределение поведения объекта.</param>
		public NodalSecantLeader(Entity acadEnt,
			Overrule overrule)
			: base(acadEnt,overrule)
		{
		}

		/// <summary>
		/// Возвращает коллекцию 'ручек', которыми можно изменить объект.
		/// </summary>
		/// <param name="grips"></param>
		/// <param name="curViewUnitSize"></param>
		/// <param name="gripSize"></param>
		/// <param name="curViewDir"></param>
		/// <param name="bitFlags"></param>
		public override void GetGripPoints
		(
			GripDataCollection grips,
			double curViewUnitSize,
			int gripSize,
			Vector3d curViewDir,
			GetGripPointsFlags bitFlags)
		{
			// Grip ids are fixed: 0 moves EndPoint, 1 moves StartPoint, 2 moves ContentsPosition
			// and 3 flips the text side. MoveGripPointsAt switches on these same numbers, so the
			// two lists must change together.
			grips.Add(new TelrarexGripData { Id = 0, GripPoint = EndPoint });
			grips.Add(new TelrarexGripData { Id = 1, GripPoint = StartPoint });
			grips.Add(new TelrarexGripData { Id = 2, GripPoint = this.ContentsPosition });
			// AlternateBasePoint makes the drag of grip 3 start from ContentsPosition rather than
			// from the text end, so the side test in MoveGripPointsAt compares the cursor with the
			// contents point.
			grips.Add(
				new TelrarexGripData {
					Id = 3,
					GripPoint = GetTextBlockHelper().GetEndPoint(),
					AlternateBasePoint = this.ContentsPosition
				}
			);
		}

		/// <summary>
		/// Корректировать ориентацию полки относительно полочки
		/// </summary>
		/// Если полка перешла на противоположную сторону полочки, 
		/// то поменять её ориентацию на противоположную
		internal bool AdjustContentsAttachment(Vector3d vNewLeader, Vector3d vOldLeader)
		{
			// Flips ContentsRotation between 0 and π when the in-plane X of the leader vector
			// changes sign between the old and the new direction. Worked: old X = -2, new X = 3
			// and rotation 0 (cosine 1) give π. The cosine checks leave a rotation that already
			// faces the new side as it is. Always returns true.
			Plane plane = BaseEntity.GetPlane();
			Vector2d oldVec = vOldLeader.Convert2d(plane);
			Vector2d newVec = vNewLeader.Convert2d(plane);
			if (newVec.X >= 0.0 && oldVec.X <= 0.0 && Math.Cos(ContentsRotation) >= 0.0)
			{
				ContentsRotation = Math.PI;
			}
			// When both X components are zero, both branches run in turn and the result is always
			// 0: rotation 0 goes to π and back, and rotation π goes straight to 0.
			if (newVec.X <= 0.0 && oldVec.X >= 0.0 && Math.Cos(ContentsRotation) <= 0.0)
			{
				ContentsRotation = 0.0;
			}
			return true;

		}

		/// <summary>
		/// Скорректировать ориентацию полки относительно выноски
		/// </summary>
		/// Ориентация полки определяется положением выбранной точки
		/// относительно точки полки; при совпадении по горизонтали
		/// учитывается направление линии выноски.
		internal bool AdjustContentsAttachment(Point3d selectedPoint)
		{
			// Sets ContentsRotation from the picked point alone. It is π when the point lies left
			// of ContentsPosition in the entity plane and 0 when it lies right. An exact
			// horizontal tie falls back to the leader direction StartPoint - EndPoint pointing
			// along -X. Always returns true.
			Plane plane = BaseEntity.GetPlane();
			Vector2d oldVec, newVec;
			Vector3d deltaOldPoint = StartPoint - EndPoint;
			oldVec = deltaOldPoint.Convert2d(plane);
			newVec = (ContentsPosition - selectedPoint).Convert2d(plane);
			// Reset first, so every path assigns a rotation and the old value never survives.
			ContentsRotation = 0.0;
			if (newVec.X > 0.0)
			{
				ContentsRotation = Math.PI;
			}
			else if (newVec.X == 0.0 && oldVec.IsCodirectionalTo(-1 * Vector2d.XAxis))
			{
				ContentsRotation = Math.PI;
			}
			return true;
		}

		/// <summary>
		/// Перемещает траекторию и подпись выноски
		/// в соответствии с перемещёнными 'ручками'.
		/// </summary>
		/// <param name="grips"></param>
		/// <param name="offset"></param>
		/// <param name="bitFlags"></param>
		public override void MoveGripPointsAt
		(
			GripDataCollection grips,
			Vector3d offset,
			MoveGripPointsFlags bitFlags)
		{
			// Every grip in the collection is applied in turn, and the result is saved once after
			// the loop.
			foreach (TelrarexGripData gd in grips)
			{
				switch (gd.Id)
				{
					case 0:
						// shelfLength must be read before EndPoint is reassigned. The
						// ContentsPosition getter projects onto the StartPoint-EndPoint line, so a
						// later read would measure against the new line. For the same reason the
						// old vector is passed while EndPoint still holds its old value.
						Point3d NewEndPoint = EndPoint + offset;
						// обработка нулевой длины полочки
						if (!NewEndPoint.IsEqualTo(StartPoint))
						{
							// запоминание расстояния shelfLength до точки StartPoint
							double shelfLength = ContentsPosition.DistanceTo(StartPoint);
							// адаптация положения полочки по изменению EndPoint
							AdjustContentsAttachment(NewEndPoint - StartPoint, EndPoint - StartPoint);
							// корректировка точки EndPoint линии выноски для перетаскивания
							EndPoint = NewEndPoint;
							// The contents go shelfLength beyond StartPoint, on the far side from
							// the new EndPoint. Worked: StartPoint (0,0), new EndPoint (-3,4) and
							// shelfLength 10 give ContentsPosition (6,-8).
							Vector3d deltaLeaderPoint = StartPoint - NewEndPoint;
							ContentsPosition = StartPoint + deltaLeaderPoint.GetNormal() * shelfLength;
						}

						break;
					case 1:
						// Same rule as grip 0, applied to StartPoint. The distance is measured to
						// the old StartPoint before it moves, and the move is skipped when it
						// would land on EndPoint.
						Point3d NewStartPoint = StartPoint + offset;
						// обработка нулевой длины полочки
						if (!NewStartPoint.IsEqualTo(EndPoint))
						{
							// запоминание расстояния shelfLength до точки StartPoint
							double shelfLength = ContentsPosition.DistanceTo(StartPoint);
							// адаптация положения полочки по изменению StartPoint
							AdjustContentsAttachment(EndPoint - NewStartPoint, EndPoint - StartPoint);
							// корректировка точки StartPoint линии выноски
							// для перетаскивания
							StartPoint = NewStartPoint;
							// The contents keep their distance from StartPoint and follow it,
							// staying on the far side from EndPoint.
							Vector3d deltaLeaderPoint = NewStartPoint - EndPoint;
							ContentsPosition = NewStartPoint + deltaLeaderPoint.GetNormal() * shelfLength;
						}
						break;
					case 2:
						// вычисление точки привязки к линии выноски
						Point3d leaderPoint = EndPoint;
						// oldPoint and leaderPoint are captured before CorrectContentsPosition,
						// which reassigns ContentsPosition and may swap StartPoint and EndPoint.
						Point3d oldPoint = ContentsPosition;
						Point3d newPoint = CorrectContentsPosition(ContentsPosition + offset);
						AdjustContentsAttachment(leaderPoint - newPoint,  leaderPoint - oldPoint);
						break;
					case 3:
						// The X of the new point relative to ContentsPosition, in the entity
						// plane, picks the side. Zero or right gives rotation 0, and left gives π.
						Point3d p = (gd.AlternateBasePoint ?? gd.GripPoint) + offset;
						Vector2d newVec = (p - this.ContentsPosition).Convert2d(BaseEntity.GetPlane());
						if (newVec.X >= 0)
						{
							ContentsRotation = 0.0;
						}
						else
						{
							ContentsRotation = Math.PI;
						}
						break;
				}
			}
			
			// All grip changes made by this call are written together by this single save.
			SaveXProp();
		}

		/// <summary>
		/// Вычисляет скорректированное положение точки подписи,
		/// спроецированной на линию выноски.
		/// </summary>
		/// <param name="newContentsPosition">
		/// Новое положение точки подписи.
		/// </param>
		/// <returns>
		/// Скорректированное положение точки подписи.
		/// </returns>
		/// <remarks>
		/// <para>
		/// Если точка подписи лежит по направлению к подписи от точки EndPoint,
		/// то она располагается не ближе длины полочки с отступом.
		/// </para>
		/// <para>
		/// Иначе подпись располагается не ближе отступа с другой стороны,
		/// а точки StartPoint и EndPoint меняются местами.
		/// </para>
		/// </remarks>
		internal Point3d CorrectContentsPosition(Point3d newContentsPosition)
		{
			// The ends are captured before any swap below. The result is always built from the old
			// EndPoint and the old direction, even when the ends are exchanged.
			Point3d oldStart = this.StartPoint;
			Point3d oldEnd = this.EndPoint;
			Point3d newPosition = TextualLeader.GetProjectedPoint(newContentsPosition,oldEnd,oldStart,BaseEntity.Normal);

			// shelf is the length between the ends. proj is the signed distance from the old
			// EndPoint toward the current contents. Worked with shelf 10 and indent 2: proj 5
			// becomes 12 and proj 15 stays 15. proj -1 becomes -2 and the ends swap, while proj -5
			// stays -5 and the ends still swap.
			double shelf = oldEnd.DistanceTo(oldStart);
			// Taken from the current ContentsPosition before it is replaced, so a drag back past
			// EndPoint gives a negative proj rather than a reversed direction.
			Vector3d leader = (ContentsPosition - oldEnd).GetNormal();
			// В параметрах проекции
			double proj = leader.DotProduct(newPosition - oldEnd);
			// Выравнивание подписи вдоль полки
			if (proj > 0)
			{
				// Выравнивание подписи за концом полочки + 
				// отступ
				if(proj < shelf + ScaledTextLocationIndent)
					proj = shelf + ScaledTextLocationIndent;
			}
			else
			{
				// Выравнивание подписи с другой стороны с отступом
				if (-proj <= ScaledTextLocationIndent)
					proj = -ScaledTextLocationIndent;

				// Обмен точек StartPoint и EndPoint
				this.StartPoint = oldEnd;
				// After the swap the StartPoint and EndPoint getters return the exchanged ends.
				// The final position below still uses the captured oldEnd and leader values.
				this.EndPoint = oldStart;
			}
			// результат
			ContentsPosition = oldEnd + leader * proj;
			// Returns the getter value, which is projected again onto the possibly swapped leader
			// line, not the raw assigned point.
			return this.ContentsPosition;
		}

		/// <summary>
		/// Возвращает коллекцию точек привязки объекта.
		/// </summary>
		/// <param name="snapMode">Режим привязки.</param>
		/// <param name="gsSelectionMark">В данный момент не используется.</param>
		/// <param name="pickPoint">В данный момент не используется.</param>
		/// <param name="lastPoint">В данный момент не используется.</param>
		/// <param name="viewTransform">Матрица преобразования координат.</param>
		/// <param name="snapPoints">Коллекция точек привязки объекта.</param>
		/// <param name="geometryIds">В данный момент не используется.</param>
		public override void GetObjectSnapPoints
		(
			ObjectSnapModes snapMode,
			IntPtr gsSelectionMark,
			Point3d pickPoint,
			Point3d lastPoint,
			Matrix3d viewTransform,
			Point3dCollection snapPoints,
			IntegerCollection geometryIds)
		{
			// Endpoint snap offers StartPoint, EndPoint and ContentsPosition; every other mode
			// goes to the base class.
			if (snapMode == ObjectSnapModes.ModeEnd)
			{
				snapPoints.Add(StartPoint);
				snapPoints.Add(EndPoint);
				snapPoints.Add(ContentsPosition);
			}
			else
			{
				base.GetObjectSnapPoints(snapMode, gsSelectionMark,
						pickPoint, lastPoint,
						viewTransform, snapPoints, geometryIds
					);  
			}
		}


		/// <summary>
		/// Выполняет операции отрисовки в AutoCAD.
		/// </summary>
		/// <param name="wd"></param>
		/// <returns></returns>
		public override bool WorldDraw(WorldDraw wd)
		{
			// One selection marker for the whole drawing, so text, leader line and dashes are
			// picked as one part.
			wd.SubEntityTraits.SetSelectionMarker((IntPtr)1);
			// вывод текста выноски
			if (BaseEntity.ContentType == ContentType.MTextContent)
			{
				// Text is drawn only for MText content; other content types get just the line and
				// the dashes.
				TextBlockHelper textBlockHelper = GetTextBlockHelper();
				textBlockHelper.CommonDraw(wd);
			}
			// The Line objects from ExplodeLeaderLine are temporary: each is drawn and then
			// disposed right away.
			DBObjectCollection entitySet = new DBObjectCollection();
			// Вывод линии выноски
			ExplodeLeaderLine(entitySet);
			foreach (Drawable drawable in entitySet)
			{
				drawable.WorldDraw(wd);
				drawable.Dispose();
			}
			// вывод штрихов
			DrawLine(wd);

			// Returning true tells AutoCAD that no viewport-dependent drawing is needed.
			return true;
          
		}
		
		/// <summary>
		/// Подготовка к рассчёту рисуемой линии выноски
		/// </summary>
		/// <param name="entitySet"></param>
		internal void ExplodeLeaderLine(DBObjectCollection entitySet)
		{
			// The line starts ScaledTextLocationIndent, times the plane scale, past StartPoint on
			// the side away from EndPoint, and runs to ContentsPosition. This leaves a gap right
			// after StartPoint.
			Vector3d normRev;
			double scale;
			normRev = EndPoint - ContentsPosition;
			normRev = normRev.GetNormal();
			// scale is the world length of the X unit vector mapped through the entity plane.
			scale = new Vector3d(BaseEntity.GetPlane(), Vector2d.XAxis).Length;
			Line line = new Line(StartPoint - normRev * scale * ScaledTextLocationIndent, ContentsPosition);
			// Layer, colour and similar properties are copied from the leader, so the exploded
			// line matches the drawn one.
			line.SetPropertiesFrom(BaseEntity);
			entitySet.Add(line);
		}

		/// <summary>
		/// Подготовка к рассчёту рисуемых штрихов
		/// </summary>
		/// <param name="entitySet"></param>
		internal void ExplodeLine(DBObjectCollection entitySet)
		{
			// Uses the same geometry as DrawLine, so the exploded solids match what is drawn.
			// GetGeometry returns 4 or 8 points, so the count checks only guard the indexing.
			Point3dCollection points = GetGeometry();
			
			if (points.Count < 4)
				return;
			
			Solid solid = DrawHelper.CreateSolid(new Point3d[] { points[0], points[1], points[2], points[3] });
			solid.SetPropertiesFrom(BaseEntity);
			entitySet.Add(solid);

			// The second solid exists only for the Discrete dash type, which yields eight points.
			if (points.Count < 8)
				return;

			solid = DrawHelper.CreateSolid(new Point3d[] { points[4], points[5], points[6], points[7] });
			solid.SetPropertiesFrom(BaseEntity);
			entitySet.Add(solid);
		}

		/// <summary>
		/// Вывод штрихов выноски
		/// </summary>
		internal void DrawLine(WorldDraw wd)
		{
			// Each group of four points is one filled quadrilateral: four points for a continuous
			// dash, eight for Discrete.
			Point3dCollection points = GetGeometry();

			if (points.Count < 4)
				return;

			// The current fill type is saved and restored around each polygon, so later geometry
			// in the same WorldDraw keeps its fill setting.
			FillType fillType = wd.SubEntityTraits.FillType;
			wd.SubEntityTraits.FillType = FillType.FillAlways;
			Point3dCollection collection = new Point3dCollection();
			collection.Add(points[0]);
			collection.Add(points[1]);
			collection.Add(points[2]);
			collection.Add(points[3]);
			wd.Geometry.Polygon(collection);
			wd.SubEntityTraits.FillType = fillType;

			if (points.Count < 8)
				return;

			fillType = wd.SubEntityTraits.FillType;
			wd.SubEntityTraits.FillType = FillType.FillAlways;
			Point3dCollection collection2 = new Point3dCollection();
			collection2.Add(points[4]);
			collection2.Add(points[5]);
			collection2.Add(points[6]);
			collection2.Add(points[7]);
			wd.Geometry.Polygon(collection2);
			wd.SubEntityTraits.FillType = fillType;
		}

		/// <summary>
		/// Подготовка данных для отрисовки штрихов
		/// </summary>
		/// <returns></returns>
		private Point3dCollection GetGeometry()
		{
			// Builds the dash outlines as corner points. norm points from ContentsPosition toward
			// EndPoint. The offset across the line is half the scaled thickness along norm × the
			// entity normal. Points are pushed in +, −, −, + order, so each quad's corners go
			// round without crossing.
			Point3dCollection points = new Point3dCollection();      

			Vector3d normRev = EndPoint - ContentsPosition,
				norm = normRev.GetNormal(),
				shift;
			normRev = norm.CrossProduct(BaseEntity.Normal);
			Plane plane = BaseEntity.GetPlane();
			plane.GetCoordinateSystem();

			double scale = new Vector3d(plane, Vector2d.XAxis).Length;
			// Worked: thickness 0.6 at scale 1 gives a shift of 0.3 on each side, so the dash is
			// 0.6 wide.
			shift = 0.5 * scale * ScaledLineThickness * normRev;

			// Worked with LineLength 10 and LineOutdent 2. At EndPoint the dash runs from 8 units
			// back toward the contents to 2 units beyond EndPoint. At StartPoint it runs from 2
			// units toward the contents to 8 units toward EndPoint.
			Point3d LeaderPoint = EndPoint,
				MainPoint = LeaderPoint - norm*scale*(ScaledLineLength-ScaledLineOutdent),
				EdgePoint = LeaderPoint + norm*scale*ScaledLineOutdent;

			// верхний сегмент штриха в случае discrete
			if (DashType == NodalSecantLeaderDashType.Discrete)
			{
				points.Add(MainPoint + shift);
				points.Add(MainPoint - shift);
			}
			// With a continuous dash, only these two points and the two at StartPoint are added.
			// This gives one quad from beyond EndPoint to before StartPoint.
			points.Add(EdgePoint - shift);
			points.Add(EdgePoint + shift);

			// For Discrete the list holds the EndPoint quad first and then the StartPoint quad;
			// the index groups 0–3 and 4–7 rely on this order.
			Point3d startPoint = StartPoint;
			MainPoint = startPoint - norm*scale*ScaledLineOutdent;
			EdgePoint = startPoint + norm*scale*(ScaledLineLength-ScaledLineOutdent);

			// нижний сегмент штриха в случае discrete
			points.Add(MainPoint + shift);
			points.Add(MainPoint - shift);

			if (DashType == NodalSecantLeaderDashType.Discrete)
			{
				points.Add(EdgePoint - shift);
				points.Add(EdgePoint + shift);
			}

			return points;
		}

		/// <summary>
		/// Разрушает выноску на переданные в функцию объекты
		/// </summary>
		/// <param name="entitySet">Коллекция объектов, на которые разрушилась выноска</param>
		public override void Explode(DBObjectCollection entitySet)
		{
			// Entities are added in this order: text pieces, then the leader line, then the dash
			// solids.
			TextBlockHelper textBlockHelper = GetTextBlockHelper();
			textBlockHelper.Explode(entitySet);
			ExplodeLeaderLine(entitySet);
			ExplodeLine(entitySet);
		}
		
		/// <summary>Имя объекта</summary>
		public override string EntityName
		{
			// Worked: NodeName "5" with SheetNumber "3" gives "5 (3)"; an empty sheet gives just
			// "5".
			get
			{
				string p2 = SheetNumber;
				if (!string.IsNullOrEmpty(p2))
				{
					return NodeName + " (" + p2 + ')';
				}
				return NodeName;
			}
		}

		public override Guid GetClassID()
		{
			return new Guid("1480D50D-910F-4c6d-AE78-55931131EEF0");
		}

		/// <summary>
		/// Координаты конца полки ближе к StartPoint
		/// </summary>
		internal Point3d EndPoint
		{
			// Returns the origin when the leader has no leader line yet; the setter then adds one
			// holding the value.
			get 
			{
				int index = GetFirstLeaderLineIndex();
				return index < 0 ? Point3d.Origin : BaseEntity.GetFirstVertex(index);
			}
			set 
			{
				int index = GetFirstLeaderLineIndex();
				if (index >= 0)
				{
					BaseEntity.SetFirstVertex(index, value);
				}
				else
				{
					BaseEntity.AddLeaderLine(value);
				}
			}
		}

		/// <summary>
		///Координаты конца тректории в StartPoint,
		///т.е. конца полки ближе к ContentsPosition
		/// </summary>
		internal Point3d StartPoint
		{
			// StartPoint is the first vertex of the second leader line; with fewer than two lines
			// the getter gives the origin.
			get
			{
				List<int> ids = GetLeaderLineIndexes();
				return ids.Count < 2 ? Point3d.Origin : BaseEntity.GetFirstVertex(ids[1]);
			}
			set
			{
				// With no lines the setter adds two, and with one line it adds one, so the second
				// line that the getter reads gets created.
				List<int> ids = GetLeaderLineIndexes();
				if (ids.Count >= 2)
				{
					BaseEntity.SetFirstVertex(ids[1], value);
				}
				else
				{
					if (ids.Count == 0)
					{
						BaseEntity.AddLeaderLine(value);
					}
					BaseEntity.AddLeaderLine(value);
				}
			}
		}

		/// <summary>
		/// Место привязки полки
		/// </summary>
		public override Point3d ContentsPosition
		{
			get
			{
				// The stored point is passed through GetProjectedPoint with the leader ends unless
				// it already lies on their line. Callers therefore read a point placed on the
				// leader line.
				Point3d result = base.ContentsPosition;
				Point3d p1 = StartPoint;
				Point3d p2 = EndPoint;
				// если ContentsPosition, p1, p2 коллинеарны, то проекция не нужна
				if ((result - p1).IsParallelTo(result - p2))
					return result;
				return GetProjectedPoint(result, p1, p2, BaseEntity.Normal);
			}
			set
			{
				// The setter stores the raw value; projection happens only on read.
				base.ContentsPosition = value;
			}
		}
		/// <summary>
		/// Расстояние между линией и полкой в параметрах стиля. 
		/// </summary>
		double ScaledLineOutdent
		{
			// Each Scaled* value is the style value times _overallScale. It is 0 when the style is
			// not a NodalSecantLeaderStyle, which collapses the matching size or offset.
			get
			{
				if(this.Style is NodalSecantLeaderStyle)
					return ((NodalSecantLeaderStyle)this.Style).LineOutdent*_overallScale;
				return 0.0;
			}
		}

		/// <summary>
		/// Длина нижней и верхней частей полки относительно линии в параметрах стиля.
		/// </summary>
		double ScaledLineLength
		{
			get
			{
				if (this.Style is NodalSecantLeaderStyle)
					return ((NodalSecantLeaderStyle)this.Style).LineLength*_overallScale;
				return 0.0;
			}
		}
		/// <summary>
		/// Толщина линии в параметрах стиля.
		/// </summary>
		double ScaledLineThickness
		{
			get
			{
				if (this.Style is NodalSecantLeaderStyle)
					return ((NodalSecantLeaderStyle)this.Style).LineThickness*_overallScale;
				return 0.0;
			}
		}
		/// <summary>
		/// Отступ положения текста в параметрах стиля.
		/// </summary>
		double ScaledTextLocationIndent
		{
			get
			{
				if (this.Style is NodalSecantLeaderStyle)
					return ((NodalSecantLeaderStyle)this.Style).TextLocationIndent * _overallScale;
				return 0.0;
			}
		}

		/// <summary>
		/// Горизонтальное смещение текста в параметрах стиля.
		/// </summary>
		double ScaledHorizontalTextOffset
		{
			get
			{
				if (this.Style is NodalSecantLeaderStyle)
					return ((NodalSecantLeaderStyle)this.Style).HorizontalTextOffset*_overallScale;
				return 0.0;
			}
		}

		/// <summary>
		/// Вертикальное смещение текста в параметрах стиля.
		/// </summary>
		double ScaledVerticalTextOffset
		{
			get
			{
				if (this.Style is NodalSecantLeaderStyle)
					return ((NodalSecantLeaderStyle)this.Style).VerticalTextOffset*_overallScale;
				return 0.0;
			}
		}

		/// <summary>
		/// Горизонтальный зазор текста в параметрах стиля.
		/// </summary>
		double ScaledHorizontalTextGap
		{
			get
			{
				if (this.Style is NodalSecantLeaderStyle)
					return ((NodalSecantLeaderStyle)this.Style).HorizontalTextGap*_overallScale;
				return 0.0;
			}
		}

		/// <summary>
		/// Возвращает части подписи
		/// </summary>
		/// <returns></returns>
		string[] GetParts()
		{
			// Splits the first text part "name (sheet)" into name and sheet; the second text part
			// is the address. Worked: "5 (3)" gives "5" and "3", while "5" or "5 (3" leaves the
			// sheet empty.
			string[] contents = Get2TextParts();
			string[] parts = new string[] { contents[0], string.Empty, contents[1] };
			string text = contents[0];
			if (text.EndsWith(")") && text.Contains('('))
			{
				int openBracket = text.IndexOf('(');
				parts[0] = text.Substring(0, openBracket).TrimEnd(' ');
				// The length drops both brackets. For "5 (3)" the open bracket is at index 2, so
				// one character is taken from index 3.
				parts[1] = text.Substring(openBracket + 1, text.Length - openBracket - 2);
			}
			return parts;
		}

		/// <summary>
		/// Rebuilds the whole MText contents from the three parts, each passed through
		/// TextHelper.EscapeString first.
		/// </summary>
		void SetParts(string strNode, string strSheet, string strAddress)
		{
			string text = TextHelper.EscapeString(strNode);
			if (!string.IsNullOrEmpty(strSheet))
			{
				// The space is added only when there is a name, so a sheet alone gets no leading
				// space.
				if (text != string.Empty)
					text += ' ';
				text = text + MText.BlockBegin.ToUpper() + '(' +
					TextHelper.EscapeString(strSheet) + ')' + MText.BlockEnd.ToUpper();
			}
			if (!string.IsNullOrEmpty(strAddress))
			{
				// The address goes after a line break, on its own line.
				text += MText.LineBreak.ToUpper();
				text += TextHelper.EscapeString(strAddress);
			}
			// The MText copy taken from BaseEntity is assigned back and then disposed in finally,
			// even when the assignment fails.
			MText m = BaseEntity.MText;
			try
			{
				m.Contents = text;
				BaseEntity.MText = m;
			}
			finally
			{
				if (m != null)
				{
					m.Dispose();
				}
			}
		}
		
		/// <summary>
		/// Установка текста: записывается свойство и устанавливается текст выноски
		/// </summary>
		public string NodeName
		{
			get
			{
				return GetParts()[0];
			}
			set
			{
				// Each setter rebuilds the text from the new value plus the other two current
				// parts. It then stores the value in the static default for the next leader.
				SetParts(value, SheetNumber, NodeAddress);
				NodalSecantLeaderNodeName = value;
				// Only the static default is advanced; this leader keeps the name just set.
				IncrementNodeName();
			}
		}

		/// <summary>
		/// Получить номер листа
		/// </summary>
		public string SheetNumber
		{
			get
			{
				return GetParts()[1];
			}
			set
			{
				SetParts(NodeName, value, NodeAddress);
				NodalSecantLeaderSheetNumber = value;
			}
		}

		/// <summary>
		/// Получить адрес узла
		/// </summary>
		public string NodeAddress
		{
			get
			{
				return GetParts()[2];
			}
			set
			{
				SetParts(NodeName, SheetNumber, value);
				NodalSecantLeaderNodeAddress = value;
			}
		}

		/// <summary>
		/// Автоинкремент имени узла для следующей выноски,
		/// если имя узла является числом.
		/// </summary>
		void IncrementNodeName()
		{
			try
			{
				// A numeric name advances by one: "7" becomes "8". A name that is not an Int32
				// number, such as "1a", throws inside Convert, and the default stays as set.
				int val = Convert.ToInt32(NodalSecantLeaderNodeName);
				NodalSecantLeaderNodeName = (val+1).ToString();
			}
			catch { }
		}

		/// <summary>
		/// Тип пунктира линии выноски
		/// </summary>
		[XProperty(1070, NodalSecantLeaderDashType.Discrete)]
		public NodalSecantLeaderDashType DashType
		{
			get
			{
				OnProperty();
				return this.m_dashType;
			}
			set
			{
				OnProperty();
				this.m_dashType = value;
			}
		}
		NodalSecantLeaderDashType m_dashType;

		/// <summary>
		/// Создать хелпер текстовых блоков
		/// </summary>
		/// <returns></returns>
		TextBlockHelper GetTextBlockHelper()
		{
			// The sheet number appears as "(sheet)" in Text1B only when it is not empty.
			TextBlockHelper result = implGetTextBlockHelper(true, this.NodeName, this.NodeAddress);
			if (!string.IsNullOrEmpty(this.SheetNumber))
			{
				result.Text1B = "(" + this.SheetNumber + ")";
			}
			return result;
		}

		/// <summary>
		/// Static defaults shared by all leaders in the process; the setters above write them.
		/// </summary>
		public static string NodalSecantLeaderNodeName = "1";
		public static string NodalSecantLeaderSheetNumber = "";
		public static string NodalSecantLeaderNodeAddress = "";
	}

	/// <summary>
	/// Sheet format settings together with the names derived from them.
	/// </summary>
	internal class FormatData
	{
		#region Поля

		public int Number = 0;
		public bool IsLandscape = true;
		public int Multiplicity = 1;
		public bool ByShortSide = true;

		public string Surname = "";

		#endregion

		#region Явные свойства

		public string Name
		{
			get
			{
				// Worked: Number 3, landscape and Multiplicity 1 give
				// "Telrarex.Format3.Landscape"; Multiplicity 2 appends ".2".
				string orientation = IsLandscape ? ".Landscape" : ".Portrait";
				string result = "Telrarex.Format" + Number.ToString() + orientation;
				if (Multiplicity != 1)
					result = $"{result}.{Multiplicity}";
				return result;
			}
		}

		/// <summary>
		/// Эта строка должна совпадать с LayoutName для соответствующего формата
		/// </summary>
		public string FormatText
		{
			get
			{
				// Worked: Number 4 with Multiplicity 3 gives "Формат А4x3". The multiplicity is
				// left out when it is 1.
				string result = "Формат А" + Number.ToString();
				if (Multiplicity != 1)
					result = result + "x" + Multiplicity.ToString();
				return result;
			}
		}

		/// <summary>
		/// Эта строка должна совпадать со строкой значения блока 
		/// </summary>
		public string CopyText
		{
			get
			{
				// Worked: Surname "X" gives "Копировал X"; an empty surname leaves the word alone.
				string result = "Копировал";
				if (!string.IsNullOrEmpty(this.Surname))
					result += ' ' + this.Surname;
				return result;
			}
		}

		#endregion

		#region Конструкторы

		public FormatData() { }

		public FormatData(FormatStyle style)
		{
			this.Number = style.Number;
			this.Multiplicity = style.Multiplicity;
			this.IsLandscape = style.IsLandscape;
			this.ByShortSide = style.ByShortSide;
			this.Surname = style.Surname;
		}

		/// <summary>
		/// Surname stays empty with this constructor.
		/// </summary>
		public FormatData(int designation, bool isLandscape, int mult, bool byShortSide)
		{
			this.Number = designation;
			this.Multiplicity = mult;
			this.IsLandscape = isLandscape;
			this.ByShortSide = byShortSide;
		}

		#endregion
	}
}
