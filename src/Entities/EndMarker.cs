/*
 * Draws a polyline with a marker shape at each of its two ends. The wrapped Polyline is copied as
 * it is, and at its first and last vertex DrawMarker adds lines, arcs or solid hatches chosen by
 * StartType and EndType and sized by A1/B1 and A2/B2 times OverallScale. WorldDraw renders by
 * calling Explode into a temporary collection, so display and explode share one geometry path.
 * TransformBy moves the base polyline, then swaps left and right marker types when the transform
 * mirrors, so sided markers keep their side. Each property accessor calls OnProperty before using
 * its backing field.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Telrarex;
using Telrarex.Helpers;
using Telrarex.Properties;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;

using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace Telrarex.Entities
{
	/// <summary>
	/// Отметка конца.
	/// </summary>
	public class EndMarker: ExactWrapper<Polyline>, IEndMarker, IMoniker
	{
		/// <summary>
		/// Backing fields for the marker properties; in this class they are read and written only
		/// through the properties below, which call OnProperty first.
		/// </summary>
		private EndMarkerType _startType;
		private EndMarkerType _endType;
		/// <summary>
		/// A and B values for each end; DrawMarker reads A as the main size and, for some types, B
		/// as a tail length or an offset back along the line.
		/// </summary>
		private double _a1;
		private double _b1;
		private double _a2;
		private double _b2;
		#region Constructors
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="acadEnt"></param>
		public EndMarker(Entity acadEnt): base(acadEnt)
		{}
		/// <summary>
		/// Конструктор.
		/// </summary>
		/// <param name="acadEnt"></param>
		/// <param name="overrule"></param>
		public EndMarker(Entity acadEnt, Overrule overrule) : base (acadEnt, overrule) { }
		#endregion
		#region Overrides
		/// <summary>
		/// Имя типа.
		/// </summary>
		public override string EntityName
		{
			// The displayed type name comes from a resource string rather than from the class
			// name.
			get { return Telrarex.Properties.Resources.EndMarker; }
		}
		/// <summary>
		/// Тип начала.
		/// </summary>
		[XProperty(1070, EndMarkerType.ArcLeft)]
		public EndMarkerType StartType
		{
			// Every accessor here calls OnProperty before touching the field, on reads as well as
			// writes; StartType selects which DrawMarker branch draws the marker at the first
			// vertex.
			get { OnProperty(); return _startType; }
			set { OnProperty(); _startType = value; }
		}
		/// <summary>
		/// Тип конца.
		/// </summary>
		[XProperty(1070, EndMarkerType.ArcLeft)]
		public EndMarkerType EndType
		{
			// EndType selects the marker drawn at the last vertex.
			get { OnProperty(); return _endType; }
			set { OnProperty(); _endType = value; }
		}
		/// <summary>
		/// Характерный параметр типа в самом начале.
		/// </summary>
		[XProperty(1040, 3.0)]
		public double A1
		{
			// A1 and B1 size the start marker; Explode multiplies them by OverallScale before
			// passing them to DrawMarker as A and B.
			get { OnProperty(); return _a1; }
			set { OnProperty(); _a1 = value; }
		}
		/// <summary>
		/// Характерный параметр типа в самом начале.
		/// </summary>
		[XProperty(1040, 3.5)]
		public double B1
		{
			get { OnProperty(); return _b1; }
			set { OnProperty(); _b1 = value; }
		}
		/// <summary>
		/// Характерный параметр типа в самом конце.
		/// </summary>
		[XProperty(1040, 3.0)]
		public double A2
		{
			// A2 and B2 size the end marker in the same way, scaled by OverallScale.
			get { OnProperty(); return _a2; }
			set { OnProperty(); _a2 = value; }
		}
		/// <summary>
		/// Характерный параметр типа в самом конце.
		/// </summary>
		[XProperty(1040, 3.5)]
		public double B2
		{
			get { OnProperty(); return _b2; }
			set { OnProperty(); _b2 = value; }
		}

		/// <summary>
		/// Возвращает ID класса.
		/// </summary>
		/// <returns></returns>
		public override Guid GetClassID()
        {
			// A fixed Guid, the same for every instance, so it identifies the class rather than an
			// object.
			return new Guid("171A77A1-BD72-4ba6-91A9-155299DEBD7C");
		}

		/// <summary>
		/// Представление в виде набора примитивов.
		/// </summary>
		/// <param name="entitySet"></param>
		public override void Explode(DBObjectCollection entitySet)
		{
			// The copy of the base polyline is added first and unconditionally, so it is part of
			// the result even when no markers can be drawn.
			AddBasePolylineToEntitySet(entitySet);
			int vertCount = BaseEntity.NumberOfVertices;
			// Each marker needs a direction taken from a neighbouring vertex; with zero or one
			// vertex only the base copy is returned.
			if (vertCount > 1)
			{
				// The vector runs from vertex 1 to vertex 0, so it points outward past the start;
				// for a line from (0,0) to (10,0) it is (-10,0). Markers built along dir lie
				// beyond the start, those along -dir lie over the line. DrawMarker normalizes it
				// itself.
				DrawMarker(entitySet, BaseEntity.GetPoint3dAt(0), BaseEntity.GetPoint3dAt(1).GetVectorTo(BaseEntity.GetPoint3dAt(0)), StartType, A1 * OverallScale, B1 * OverallScale);
				// At the end the vector runs from the second-to-last vertex to the last, again
				// pointing outward; with two vertices both markers use the same segment in
				// opposite directions.
				DrawMarker(entitySet, BaseEntity.GetPoint3dAt(vertCount - 1), BaseEntity.GetPoint3dAt(vertCount - 2).GetVectorTo(BaseEntity.GetPoint3dAt(vertCount - 1)), EndType, A2 * OverallScale, B2 * OverallScale);
			}
		}

		/// <summary>
		/// Преобразует геометрию указанной матрицей.
		/// </summary>
		/// <param name="transform"></param>
		public override void TransformBy(Matrix3d transform)
		{
			// The base transform runs first; the mirror check below only changes marker types and
			// does not move any geometry.
			base.TransformBy(transform);

			// смотрим, не произошло ли отражения плоскости 
			Matrix2d mat = new Matrix2d(new double[] {
				transform[0, 0], transform[0, 1], transform[0, 2],
				transform[1, 0], transform[1, 1], transform[1, 2],
				transform[2, 0], transform[2, 1], transform[2, 2] });
			// The nine values are the top-left 3x3 block of the 4x4 matrix, its linear part
			// without translation. A negative determinant means orientation is reversed: mirroring
			// across the YZ plane gives diag(-1,1,1) with determinant -1, while any rotation gives
			// 1.
			bool isPlaneMirrored = mat.GetDeterminant() < 0;
			// если произошло - переворачиваем типы маркеров, потому что у них нет независимых от плоскости граней
			if (isPlaneMirrored)
			{
				// Assigning through the properties keeps the OnProperty call; ArcLeft becomes
				// ArcRight and so on, while types without a sided partner stay as they are.
				StartType = InverseMarkerType(StartType);
				EndType = InverseMarkerType(EndType);
			}
			// SaveXProp runs after the swap on every transform, mirrored or not, so it sees the
			// final types.
			SaveXProp();
		}
#endregion
		#region Methods

		/// <summary>
		/// Класс-помощник для определения возможности отражения типа маркера.
		/// </summary>
		private class TypePair
		{
			/// <summary>
			/// Первый тип.
			/// </summary>
			public EndMarkerType Type1;
			/// <summary>
			/// Второй тип.
			/// </summary>
			public EndMarkerType Type2;
			/// <summary>
			/// Конструктор.
			/// </summary>
			/// <param name="t1"></param>
			/// <param name="t2"></param>
			public TypePair(EndMarkerType t1, EndMarkerType t2) { Type1 = t1; Type2 = t2; }
		}
		/// <summary>
		/// Происходит преобразование типа маркера из левого в правый и обратно. Остальные типы - без изменений.
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		private EndMarkerType InverseMarkerType(EndMarkerType type)
		{
			// список возможных типов маркеров для инверсии
			List<TypePair> typePairs = new List<TypePair>(); 
			// The list is rebuilt on each call. Only these four pairs have a left and a right
			// form, and the lookup works in both directions, so applying InverseMarkerType twice
			// gives back the original type.
			typePairs.Add(new TypePair( EndMarkerType.ArcLeft, EndMarkerType.ArcRight));
			typePairs.Add(new TypePair( EndMarkerType.ArrowSkewLeft, EndMarkerType.ArrowSkewRight));
			typePairs.Add(new TypePair(EndMarkerType.BreakLeft, EndMarkerType.BreakRight));
			typePairs.Add(new TypePair( EndMarkerType.Left, EndMarkerType.Right));

			// A match on either side returns the partner; a type in no pair, such as Stop or
			// Circle, falls through the loop and is returned unchanged.
			foreach (TypePair typePair in typePairs)
			{
				if (typePair.Type1 == type)
					return typePair.Type2;
				else if (typePair.Type2 == type)
					return typePair.Type1;
			}
			// если таакого типа никогда не было
			return type;
		}
		/// <summary>
		/// Добавляет основную полилинию в коллекцию объектов
		/// </summary>
		/// <param name="entitySet"></param>
		private void AddBasePolylineToEntitySet(DBObjectCollection entitySet)
		{
			// The copy comes from PolylineHelper and then takes the base polyline's entity
			// properties such as layer and color, so the drawn line looks like the base.
			Polyline curPoly = PolylineHelper.ConstructPolylineFromBasePolyline(BaseEntity);
			curPoly.SetPropertiesFrom(BaseEntity);
			entitySet.Add(curPoly);
		}
		/// <summary>
		/// Отрисовка.
		/// </summary>
		/// <param name="wd"></param>
		/// <returns></returns>
		public override bool WorldDraw(WorldDraw wd)
		{

			// The collection is disposed by the using block after every piece has been drawn and
			// disposed in the loop.
			using (DBObjectCollection entitySet = new DBObjectCollection())
			{
			// One selection marker is set before drawing, so every piece drawn below carries the
			// same marker.
			wd.SubEntityTraits.SetSelectionMarker((IntPtr)1);
			// Drawing goes through Explode, so what is displayed is the same set of objects an
			// explode produces.
			Explode(entitySet);
			foreach (Drawable d in entitySet)
			{
				d.WorldDraw(wd);
				// Each piece is a new object created by Explode for this draw only, so it is
				// disposed right after it is drawn.
				d.Dispose();
			}
			}
			// Returning true tells AutoCAD the drawing is complete, so no viewport-dependent
			// drawing is requested.
			return true;
		}
		/// <summary>
		/// Рисует маркер.
		/// </summary>
		/// <param name="entitySet">Набор элементов, в который надо добавить результирующие объекты.</param>
		/// <param name="startPoint">Начальная точка маркера.</param>
		/// <param name="dir">Направление в точку, куда смотрит маркер.</param>
		/// <param name="type">Тип маркера.</param>
		/// <param name="A">Главный геометрический параметр маркера.</param>
		/// <param name="B">Второстепенный геометрический параметр маркера.</param>
		private void DrawMarker(DBObjectCollection entitySet, Point3d startPoint, Vector3d dir, EndMarkerType type, double A, double B) 
		{
			// dir is rotated about the polyline's normal and normalized; left is +90°, so with dir
			// = (1,0,0) and normal (0,0,1) left is (0,1,0). Positive angles turn counterclockwise
			// when looking down the normal.
			Vector3d left = dir.RotateBy(Math.PI / 2, BaseEntity.Normal).GetNormal();
			// ld and rd lie at +135° and -135°, that is 45° off the reverse of dir, pointing back
			// over the line to its left and right.
			Vector3d ld = dir.RotateBy(3 * Math.PI / 4.0, BaseEntity.Normal).GetNormal();
			Vector3d rd = dir.RotateBy(-3 * Math.PI / 4.0, BaseEntity.Normal).GetNormal();
			// lp and rp lie at ±170°, 10° off the reverse of dir; they build the narrow 10°
			// arrowheads.
			Vector3d lp = dir.RotateBy(Math.PI - (Math.PI / 18.0), BaseEntity.Normal).GetNormal();
			Vector3d rp = dir.RotateBy(-(Math.PI - (Math.PI / 18.0)), BaseEntity.Normal).GetNormal();
			// lep, at -120°, sets the slant of the Wave marker's chord.
			Vector3d lep = dir.RotateBy(-(2 * Math.PI / 3.0), BaseEntity.Normal).GetNormal();
			// Every polyline branch builds its vertices in the base polyline's plane via
			// Convert2d, then maps them back with PlaneToWorld; hatch branches hand a HatchLoop
			// and entitySet to PolylineHelper.DrawSolidHatchInArea.
			switch (type)
			{
				case EndMarkerType.Break:
					{
						// Break: a segment of length A across the end and centred on it; with A =
						// 3 it runs 1.5 to each side.
						Point3d p1 = startPoint + left * (A / 2.0);
						Point3d p2 = startPoint - left * (A / 2.0);
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.Right:
					{
						// A / cos45° = A·√2 along rd puts p A back along the line and A to the
						// right; with A = 3 the tick is about 4.24 long.
						Point3d p = startPoint + A / Math.Cos(Math.PI / 4.0) * rd;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, p.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.Left:
					{
						// Same tick as Right, but toward ld, on the left side.
						Point3d p = startPoint + A / Math.Cos(Math.PI / 4.0) * ld;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, p.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.ArcLeft:
					{
						// ArcLeft: bulge tan(π/4) = 1 gives a half circle of diameter A from the
						// end point to p1 on the left, then a straight tail of length B back along
						// the line; with A = 3, B = 3.5 the arc spans 3 and the tail 3.5. dir /
						// dir.Length is dir normalized.
						Point3d p1 = startPoint + left * A;
						Point3d p2 = p1 + (-dir) / dir.Length * B;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, startPoint.Convert2d(BaseEntity.GetPlane()), Math.Tan(Math.PI / 4.0), 0, 0);
						pl.AddVertexAt(1, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(2, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.ArcRight:
					{
						// ArcRight mirrors ArcLeft: p1 on the right and a negative bulge, so the
						// half circle turns the other way.
						Point3d p1 = startPoint - left * A;
						Point3d p2 = p1 + (-dir) / dir.Length * B;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, startPoint.Convert2d(BaseEntity.GetPlane()), -Math.Tan(Math.PI / 4.0), 0, 0);
						pl.AddVertexAt(1, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(2, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.BreakLeft:
					{
						// BreakLeft: a single segment of length A from the left side to the end
						// point; BreakRight below uses the right side.
						Point3d p = startPoint + left * A;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.BreakRight:
					{
						Point3d p = startPoint - left * A;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.BreakMiddle:
					{
						// BreakMiddle: a centred cross segment of length A moved B back along the
						// line; with A = 3, B = 3.5 it sits 3.5 from the end.
						Point3d p1 = startPoint + left * (A / 2.0) - B * dir.GetNormal();
						Point3d p2 = startPoint - left * (A / 2.0) - B * dir.GetNormal();
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.Stop:
					{
						// Stop: two segments of length A·√2 through the end point along rd and ld,
						// crossing each other at 90° and the line at 45°; each spans A/2 along and
						// A/2 across on both sides, so the cross fits in an A by A square.
						double len = A / Math.Cos(Math.PI / 4.0);
						Point3d p1 = startPoint - len / 2.0 * rd;
						Point3d p2 = startPoint + len / 2.0 * rd;
						Point3d p3 = startPoint - len / 2.0 * ld;
						Point3d p4 = startPoint + len / 2.0 * ld;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
						pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p3.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, p4.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.FilledCircle:
					{
						// FilledCircle: p1 and p2 lie A/2 either side of the end along the line;
						// bulge 1 on each vertex makes two half circles, a full circle of diameter
						// A centred on the end, filled by a solid hatch.
						Point3d p1 = startPoint - A / 2.0 * dir.GetNormal();
						Point3d p2 = startPoint + A / 2.0 * dir.GetNormal();
						HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 1));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 1));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 1));
						PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
					}
					break;
				case EndMarkerType.Circle:
					{
						// Circle draws the same outline as a polyline, closed by repeating p1.
						Point3d p1 = startPoint - A / 2.0 * dir.GetNormal();
						Point3d p2 = startPoint + A / 2.0 * dir.GetNormal();
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 1, 0, 0);
						pl.AddVertexAt(1, p2.Convert2d(BaseEntity.GetPlane()), 1, 0, 0);
						pl.AddVertexAt(2, p1.Convert2d(BaseEntity.GetPlane()), 1, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.TriangleMiddle:
					{
						// TriangleMiddle: an equilateral triangle of side A pointing back along
						// the line, its base B from the end; the apex is A·cos30° ≈ 0.866·A past
						// the base, about 2.6 for A = 3.
						Point3d p1 = startPoint - B * dir.GetNormal() - left * (A / 2.0);
						Point3d p2 = startPoint - B * dir.GetNormal() + left * (A / 2.0);
						Point3d p3 = startPoint - (B + A * Math.Cos(Math.PI / 6)) * dir.GetNormal();
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						// Each vertex is inserted at index 0, so the stored order is reversed (p1,
						// p3, p2, p1); since the first and last points coincide the outline is
						// unchanged.
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p3.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.Triangle:
					{
						// Triangle: an equilateral triangle of side A with its apex on the end
						// point and its base A·cos30° beyond the end, outside the line.
						Point3d p1 = startPoint + A * Math.Cos(Math.PI / 6) * dir.GetNormal() + left * (A / 2.0);
						Point3d p2 = startPoint + A * Math.Cos(Math.PI / 6) * dir.GetNormal() - left * (A / 2.0);
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						// Vertices again go in at index 0, which reverses their order without
						// changing the shape.
						pl.AddVertexAt(0, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.LeftRight10:
					{
						// LeftRight10: an open arrowhead; A / cos10° along rp or lp gives barbs A
						// back along the line and A·tan10° ≈ 0.176·A to each side, about 0.53 for
						// A = 3.
						Point3d p1 = startPoint + A / Math.Cos(Math.PI / 18.0) * rp;
						Point3d p2 = startPoint + A / Math.Cos(Math.PI / 18.0) * lp;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(2, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.LeftRightA:
					{
						// LeftRightA uses the 45° directions instead, so each barb reaches A back
						// and A to the side.
						Point3d p1 = startPoint + A / Math.Cos(Math.PI / 4.0) * rd;
						Point3d p2 = startPoint + A / Math.Cos(Math.PI / 4.0) * ld;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, startPoint.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(2, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.Arrow10:
					{
						// Arrow10 fills the same 10° outline as LeftRight10 with a solid hatch,
						// closed by repeating p1.
						Point3d p1 = startPoint + A / Math.Cos(Math.PI / 18.0) * rp;
						Point3d p2 = startPoint + A / Math.Cos(Math.PI / 18.0) * lp;
						HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
						PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
					}
					break;
				case EndMarkerType.ArrowSkew:
				{
					Point3d p1 = startPoint + A / Math.Cos(Math.PI / 18.0) * rp;
					Point3d p2 = startPoint + A / Math.Cos(Math.PI / 18.0) * lp;
					// ArrowSkew adds a notch: the back point p3 sits A − skewLen back, with
					// skewLen = A·tan10°·tan30°. For A = 3 that is about 0.305, so p3 is 2.69 back
					// and each back edge from a barb 0.53 to the side slants at 30° to the cross
					// direction.
					double skewLen = A * Math.Tan(Math.PI/18.0)* Math.Tan(Math.PI/6.0);
					Point3d p3 = startPoint - (A - skewLen) * dir.GetNormal();
					HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p3), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
					PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
				}
				break;
				case EndMarkerType.TriangleFilled:
					{
						Point3d p1 = startPoint + A * Math.Cos(Math.PI / 6) * dir.GetNormal() + left * (A / 2.0);
						Point3d p2 = startPoint + A * Math.Cos(Math.PI / 6) * dir.GetNormal() - left * (A / 2.0);
						HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
						PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
					}
					break;
				case EndMarkerType.Wave:
					{
						// Wave: an S curve whose chord of length A passes through the end point
						// along lep; alpha = 120° gives each half a bulge of tan30° ≈ 0.577, a
						// 120° arc, and the opposite sign on the second vertex bends the second
						// half the other way.
						Point3d p1 = startPoint + A / 2.0 * lep;
						Point3d p2 = startPoint - A / 2.0 * lep;
						double alpha = 2 * Math.PI / 3.0;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), Math.Tan(alpha / 4.0), 0, 0);
						pl.AddVertexAt(1, startPoint.Convert2d(BaseEntity.GetPlane()), -Math.Tan(alpha / 4.0), 0, 0);
						pl.AddVertexAt(2, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.BoxEmpty:
					{
						// BoxEmpty: a square of side A with one side across the end, centred on
						// it, extending A beyond the end; p4 = p3 − left·A gives the far corner on
						// the other side.
						Point3d p1 = startPoint - left * (A / 2.0);
						Point3d p2 = startPoint + left * (A / 2.0);
						Point3d p3 = p2 + dir.GetNormal() * A;
						Point3d p4 = p3 - left * A;
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(1, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(2, p3.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(3, p4.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(4, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}			
					break;
				case EndMarkerType.BoxFilled:
					{
						// BoxFilled hatches the same square as BoxEmpty.
						Point3d p1 = startPoint - left * (A / 2.0);
						Point3d p2 = startPoint + left * (A / 2.0);
						Point3d p3 = p2 + dir.GetNormal() * A;
						Point3d p4 = p3 - left * A;
						HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p3), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p4), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
						PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
					}
				break;
				case EndMarkerType.ArrowSkewRight:
				{
					// ArrowSkewRight keeps only the right half of ArrowSkew: right barb, end point
					// and notch point.
					Point3d p1 = startPoint + A / Math.Cos(Math.PI / 18.0) * rp;
					double skewLen = A * Math.Tan(Math.PI/18.0)* Math.Tan(Math.PI/6.0);
					Point3d p2 = startPoint - (A - skewLen) * dir.GetNormal();
					HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
					PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
					break;
				}
				case EndMarkerType.ArrowSkewLeft:
				{
					// ArrowSkewLeft is the same half built on the left barb.
					Point3d p1 = startPoint + A / Math.Cos(Math.PI / 18.0) * lp;
					double skewLen = A * Math.Tan(Math.PI/18.0)* Math.Tan(Math.PI/6.0);
					Point3d p2 = startPoint - (A - skewLen) * dir.GetNormal();
					HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, startPoint), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 0));
					hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
					PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
					break;
				}
				case EndMarkerType.ArrowEmpty:
					{
						// ArrowEmpty: an equilateral triangle of side A whose base crosses the end
						// point and whose apex is A·cos30° beyond it; vertices go in at index 0,
						// so their order is reversed.
						Point3d p1 = startPoint + left * (A / 2.0);
						Point3d p2 = startPoint - left * (A / 2.0);
						Point3d p3 = startPoint + A * Math.Cos(Math.PI / 6) * dir.GetNormal();
						Polyline pl = new Polyline();
						pl.SetPropertiesFrom(BaseEntity);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p2.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p3.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.AddVertexAt(0, p1.Convert2d(BaseEntity.GetPlane()), 0, 0, 0);
						pl.TransformBy(Matrix3d.PlaneToWorld(BaseEntity.GetPlane()));
						entitySet.Add(pl);
					}
					break;
				case EndMarkerType.ArrowFilled:
				{
						// ArrowFilled hatches the same triangle as ArrowEmpty.
						Point3d p1 = startPoint + left * (A / 2.0);
						Point3d p2 = startPoint - left * (A / 2.0);
						Point3d p3 = startPoint + A * Math.Cos(Math.PI / 6) * dir.GetNormal();
						HatchLoop hl = new HatchLoop(HatchLoopTypes.Polyline);
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p2), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p3), 0));
						hl.Polyline.Add(new BulgeVertex(PolylineHelper.Convert3dPoint(BaseEntity, p1), 0));
						PolylineHelper.DrawSolidHatchInArea(BaseEntity, entitySet, hl);
					}
					break;
				// Simple and any type not listed add nothing, so only the base polyline copy shows
				// at that end.
				case EndMarkerType.Simple:
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Проверить примитив на корректность.
		/// </summary>
		/// <returns></returns>
		public override bool Validate()
		{
			// No checks of its own: the result is exactly the base validation.
			if (!base.Validate())
				return false;

			return true;
		}

		#endregion
	}
}
