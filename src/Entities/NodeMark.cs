using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Telrarex.GripPoints;
using Telrarex.Helpers;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Telrarex.Entities {
	/// <summary>
	/// Макет выноски в кружочке с заменой полки текстом
	/// </summary>
	public class NodeMark : TextualMark, INodeMark {

		// Номер маркера в текущей сессии
		public static int nodeMarkName = 1;


		// Обычный размер текста должно быть в 1/0.7 раз больше указанного выше
		private double NODE_MARK_TEXT_OFFSET_BY_GOST = 0.7;
		// Размер текста
		private double _textHeightSmall;


		/// <summary>
		/// Создать Экземпляр класса - наследника Entity из системы AutoCAD.
		/// </summary>
		/// <param name="acadEnt">Экземпляр класса - наследника Entity из системы AutoCAD.</param>
		public NodeMark(Entity acadEnt):
			base(acadEnt) {
		}

		/// <summary>
		/// Создать Экземпляр класса - наследника Entity из системы AutoCAD и экземпляр Overrule.
		/// </summary>
		/// <param name="acadEnt">Экземпляр класса - наследника Entity из системы AutoCAD.</param>
		/// <param name="overrule">Экземпляр Overrule.</param>
		public NodeMark(Entity acadEnt, Overrule overrule):
			base(acadEnt, overrule) {
		}

		/// <summary>
		/// Наименование примитива при выборе.
		/// </summary>
		public override string EntityName {
			get { return Properties.Resources.NodeMark; }
		}

		public string NodeName 
		{ 
			get
			{
				OnProperty();
				return this.Get2TextParts()[0];
			}
			set 
			{
				OnProperty();
				// Each setter writes both parts back, passing the other part's current value so
				// that it is kept.
				this.Set2TextParts(value, this.SheetName);
				try {
					// A numeric node name moves the session counter one past it, so "12" leaves
					// the counter at 13. A non-numeric name leaves the counter unchanged because
					// the conversion error is swallowed.
					nodeMarkName = Convert.ToInt32(value) + 1;
				} catch (System.Exception) {
				}
			}
		}

		/// <summary>
		/// Имя листа
		/// </summary>
		public string SheetName 
		{ 
			get
			{
				OnProperty();
				return this.Get2TextParts()[1];
			}
			set 
			{
				OnProperty();
				this.Set2TextParts(this.NodeName, value);
			}
		}

		/// <summary>
		/// Размер малого текста
		/// </summary>
		[XProperty(1040, 2.5)]
		public double TextHeightSmall 
		{ 
			get
			{
				OnProperty();
				return _textHeightSmall;
			}
			set 
			{
				OnProperty();
				// Zero, negative and sub-epsilon heights are rejected with an AutoCAD exception,
				// so the stored small height stays positive.
				if (value <= Double.Epsilon) {
					throw new Exception((ErrorStatus)151);
				}
				_textHeightSmall = value;
			}
		}

		/// <summary>
		/// Масштабированный размер малого текста
		/// </summary>
		private double ScaledTextHeightSmall
		{
			// For example, a small height of 2.5 with an overall scale of 2 gives 5.
			get { return _textHeightSmall * _overallScale; }
		}

		


		/// <summary>
		/// Указать guid для класса.
		/// </summary>
		/// <returns>guid класса.</returns>
		public override Guid GetClassID() {
			return new Guid("15DA5D32-85B3-4416-8153-516850534D43");
		}


		public override void GetGripPoints(GripDataCollection grips,
			double curViewUnitSize, int gripSize, Vector3d curViewDir,
			GetGripPointsFlags bitFlags) {

			CoordinateSystem3d ocs = this.BaseEntity.GetPlane().GetCoordinateSystem();

			TelrarexGripData gripData;

			gripData = new TelrarexGripData();
			gripData.GripPoint = MarkPosition;
			// Id 0 is the only grip, and MoveGripPointsAt shifts MarkPosition for it.
			gripData.Id = 0;
			grips.Add(gripData);			
		}

		public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, 
			MoveGripPointsFlags bitFlags) {

			CoordinateSystem3d ocs = this.BaseEntity.GetPlane().GetCoordinateSystem();

			foreach (TelrarexGripData data in grips) {
				int nGripId = data.Id;
				if (nGripId == 0) {
					MarkPosition += offset;
				} 
			}
		}


		/// <summary>
		/// Взаимодействие с графическими системами.
		/// </summary>
		/// <param name="wd">Интерфейс для работы с графическими системами.</param>
		/// <returns>TRUE - при успешном отображении.</returns>
		public override bool WorldDraw(WorldDraw wd) {

			//Линию дает выделяться по всей длине (в отличие от Polyline).
			wd.SubEntityTraits.SetSelectionMarker(new IntPtr(15001));

			//Масштабирование данного объекта
			if (wd.IsDragging) {
				var scale = new Vector3d(BaseEntity.GetPlane(), Vector2d.XAxis).Length;
				MarkSize = MarkSize * scale;
			}






			using (var entitySet = new DBObjectCollection()) {
				//Маскировка под задним фоном
				if (MaskBackground && !wd.IsDragging && wd.RegenType != RegenType.SaveWorldDrawForProxy) {
					var oldFillType = wd.SubEntityTraits.FillType;
					var oldTrueColor = wd.SubEntityTraits.TrueColor;
					wd.SubEntityTraits.FillType = FillType.FillAlways;
					wd.SubEntityTraits.TrueColor = BackgroundHelper.GetBgColor(wd);
					// The mask circle is drawn before the exploded parts so that they appear over
					// the fill. The traits are restored afterwards so the fill and background
					// colour do not carry over to them.
					wd.Geometry.Circle(MarkPosition, ScaledMarkSize / 2, BaseEntity.Normal);

					wd.SubEntityTraits.FillType = oldFillType;
					wd.SubEntityTraits.TrueColor = oldTrueColor;
				}
				//Выноска в кружочке с заменой полки текстом
				Explode(entitySet);
				foreach (Entity ent in entitySet) {
					ent.WorldDraw(wd);
					// The exploded parts are temporary objects made only for drawing and are
					// disposed right after.
					ent.Dispose();
				}
				

				
			}
			return true;
		}

				/// <summary>
		/// Взорвать примитив на составляющие.
		/// </summary>
		/// <param name="entitySet">Коллекция составляющих примитива.</param>
		public override void Explode(DBObjectCollection entitySet) {
			var plane = BaseEntity.GetPlane();
			var csys = plane.GetCoordinateSystem();

			var x = csys.Xaxis;
			var flatPlane = new Plane(csys.Origin, plane.Normal);
			// The texts are rotated by the angle of the entity's X axis, so they turn with the
			// entity.
			var angle = x.AngleOnPlane(flatPlane);

			var textHeight = this.ScaledTextHeight;
			// This is the default when there is no sheet name. Node text with a baseline half a
			// text height below the centre looks vertically centred: for height 5, the baseline is
			// 2.5 below.
			var fromCenterOffset = -this.ScaledTextHeight /2;

			// Дополняем "примитив" окружностью
			var circle = new Circle(MarkPosition, BaseEntity.Normal, this.ScaledMarkSize / 2);
			circle.SetPropertiesFrom(BaseEntity);
			entitySet.Add(circle);

			// Только если имя листа задано: строка и текст в примитив
			if (!string.IsNullOrEmpty(this.SheetName)) {
				//GOST = true
				var scale = new Vector3d(plane, Vector2d.XAxis).Length;

				// With both scales at 1, the node name sits on a baseline 0.7 above the divider
				// and the sheet name hangs from 0.7 below it.
				fromCenterOffset = NODE_MARK_TEXT_OFFSET_BY_GOST * this._overallScale * scale;

				var heightOffsetVector = csys.Yaxis * fromCenterOffset; 
				textHeight = this.ScaledTextHeightSmall * scale;

				var halfunitX = csys.Xaxis * this.ScaledMarkSize / 2;
				var line = new Line(MarkPosition- halfunitX, MarkPosition + halfunitX);
				
				line.SetPropertiesFrom(BaseEntity);
				entitySet.Add(line);
				
				// Полка в кружочке
				var text = new DBText();
				text.SetDatabaseDefaults();
				text.TextString = this.SheetName;
				text.TextStyleId = BaseEntity.TextStyleId;
				text.Height = textHeight;
				text.Normal = plane.Normal;
				text.Position = MarkPosition - heightOffsetVector;
				text.Rotation = angle;
				text.HorizontalMode = TextHorizontalMode.TextCenter;
				text.VerticalMode = TextVerticalMode.TextTop;
				text.AlignmentPoint = MarkPosition - heightOffsetVector;
				// Centre and top or base modes place the text by AlignmentPoint, so Position is
				// recomputed from it here.
				text.AdjustAlignment(HostApplicationServices.WorkingDatabase);
				text.SetPropertiesFrom(BaseEntity);
				entitySet.Add(text);
			}

			// Только если имя узла задано: текст в примитив
			if (!string.IsNullOrEmpty(NodeName)) {
				var heightOffsetVector = csys.Yaxis * fromCenterOffset;

				var text = new DBText();
				text.SetDatabaseDefaults();
				text.TextString = this.NodeName;
				text.TextStyleId = BaseEntity.TextStyleId;
				text.Height = textHeight;
				text.Normal = plane.Normal;
				text.Position = MarkPosition + heightOffsetVector;
				text.Rotation = angle;
				text.HorizontalMode = TextHorizontalMode.TextCenter;
				text.VerticalMode = TextVerticalMode.TextBase;
				text.AlignmentPoint = MarkPosition + heightOffsetVector;
				text.AdjustAlignment(HostApplicationServices.WorkingDatabase);
				text.SetPropertiesFrom(BaseEntity);
				entitySet.Add(text);
			}
		}
	}
}
