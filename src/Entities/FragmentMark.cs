/*
 * Draws an MLeader-based fragment mark: a curly brace spanning the first vertices of two leader
 * lines, plus a name label. The label either hangs on a leader or sits just beyond the brace's
 * middle. RegenGeoCache derives the brace geometry from the leader vertices and the style and
 * keeps it in _cache. WorldDraw, Explode, the grip methods and the snap methods read that cache,
 * and MoveGripPointsAt clears it after each grip. CalculateUseLeader decides whether the label box
 * stays clear of the brace middle; MoveContentsSmart and UseLeader_Smart use that answer to keep
 * the leader or to snap the text under the brace. Validate repairs the MLeader so it has MText
 * content and at most two usable leader lines, adding lines when fewer remain.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Telrarex.GripPoints;

namespace Telrarex.Entities {
	public class FragmentMark: MLeaderWrapper, IFragmentMark, IMoniker {
		/// <summary>
		/// Derived geometry: ptStart and ptEnd are the brace ends, vDir is the unit direction from
		/// start to end, dR is the scaled brace radius, and the two alphas are the arc sweeps of
		/// each brace half.
		/// </summary>
		private class GeoCache {
			public Point3d ptStart;
			public Point3d ptEnd;
			public Point3d ptText;
			public Point3d ptBraceMiddle;
			public Vector3d vDir;
			public double dR;
			public double dStartAlpha;
			public double dEndAlpha;
		}

		/// <summary>
		/// GetGripPoints tags grips with these ids and MoveGripPointsAt switches on them: the mark
		/// grip moves the text, the leader grip moves the start point and the continuous node grip
		/// moves the end point.
		/// </summary>
		private const int GripIdMark = 0;
		private const int GripIdLeader = 1;
		private const int GripIdContinuousNode = 2;

		public FragmentMark(Entity acadEnt) : base(acadEnt) { }
		internal FragmentMark(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule) { }

		#region properties
		public string FragmentName {
			get { return Get2TextParts()[0]; }
			set { Set2TextParts(value, null); }
		}

		public Point3d StartPoint {
			get { return BaseEntity.GetFirstVertex(StartLeaderIndex); }
			set { BaseEntity.SetFirstVertex(StartLeaderIndex, value); }
		}

		public Point3d EndPoint {
			get { return BaseEntity.GetFirstVertex(EndLeaderIndex); }
			set { BaseEntity.SetFirstVertex(EndLeaderIndex, value); }
		}

		public Point3d BraceMiddlePoint {
			get {
				GeoCache cache = RegenGeoCache(false);
				return cache.ptBraceMiddle;
			}
		}

		/// <summary>
		/// Only MText content has a movable location; for any other content type the brace middle
		/// is reported and the setter does nothing.
		/// </summary>
		public Point3d ContentsPosition {
			get { return (BaseEntity.ContentType==ContentType.MTextContent) ? BaseEntity.TextLocation : BraceMiddlePoint; }
			set { if (BaseEntity.ContentType==ContentType.MTextContent) BaseEntity.TextLocation=value; }
		}

		private bool _useLeader = true;
		[XProperty(1071, false)]
		public bool UseLeader {
			get {
				this.OnProperty();
				return _useLeader;
			}
			set {
				this.OnProperty();
				_useLeader = value;
			}
		}

		/// <summary>
		/// The new UseLeader value is stored before the forced regeneration, so the cache's ptText
		/// already reflects the new mode. Switching the leader off places the text at that computed
		/// point. Switching it on keeps the current position when CalculateUseLeader accepts it.
		/// </summary>
		public bool UseLeader_Smart {
			get { return UseLeader; }
			set {
				if (UseLeader!=value) {
					UseLeader = value;
					GeoCache cache = RegenGeoCache(true);
					if (cache==null) return;
					if (value==false)
						ContentsPosition = cache.ptText;
					else
						if (CalculateUseLeader(cache.ptText, cache.ptBraceMiddle, cache.vDir)==false) {
							IFragmentMarkStyle style = (IFragmentMarkStyle)Style;
							Vector3d vBraceNormal = cache.vDir.RotateBy(Math.PI/2, BaseEntity.GetPlane().Normal);
							// The text is pushed outward past the brace middle by 1.1 times the
							// required clearance; with text height 2.5, vertical offset 1, minimal
							// leader offset 2 and scale 1 that is 1.1*(1.25+3) = 4.675.
							ContentsPosition = cache.ptBraceMiddle - vBraceNormal*1.1*((ScaledTextHeight/2) + (style.VerticalTextOffset + style.MinimalLeaderOffset) * CurrentScale);
						}
				}
			}
		}
		#endregion

		#region helper functions
		/// <summary>
		/// OverallScale is multiplied by the length of the plane's X axis expressed as a 3D vector.
		/// </summary>
		private double CurrentScale {
			get {
				double DXScale = new Vector3d(BaseEntity.GetPlane(), Vector2d.XAxis).Length;
				return OverallScale * DXScale;
			}
		}

		/// <summary>
		/// FindLeaderIndexes returns true on every path, so a -1 here only comes from an unfilled
		/// slot of _leaders.
		/// </summary>
		internal int StartLeaderIndex {
			get { return FindLeaderIndexes()==false ? -1 : _leaders[0]; }
		}
		internal int EndLeaderIndex {
			get { return FindLeaderIndexes()==false ? -1 : _leaders[1]; }
		}
		int[] _leaders = null;
		/// <summary>
		/// Collects the first two leader line indexes across all leaders, in enumeration order, and
		/// keeps them in _leaders for later calls.
		/// </summary>
		private bool FindLeaderIndexes() {
			if (_leaders!=null) 
				return true;
			{
				int[] Leads = new int[2]{-1, -1};
				int Index = 0;
				foreach (int idx in BaseEntity.GetLeaderIndexes()) {
					foreach (int ldx in BaseEntity.GetLeaderLineIndexes(idx)) {
						Leads[Index++] = ldx;
						if (Index>=2) {
							_leaders = Leads;
							return true;
						}
					}
				}
				// With fewer than two lines the missing slots stay -1; for example, a single line
				// with index 3 gives {3, -1}.
				_leaders = Leads;
				return true;
			}
		}

		/// <summary>
		/// Returns the arc sweep for a brace half of length dL and radius dR. A half needs 2*dR of
		/// run for two full quarter arcs; shorter halves get smaller sweeps, and a zero radius or
		/// length gives 0.
		/// </summary>
		private static double GetBraceAlpha(double dR, double dL) {
			if (dR<double.Epsilon || dL<double.Epsilon)
				return 0;
			else if (dL>=2*dR*1) //full PI/2 - right angle
				return Math.PI/2;
			else {
				// Example with dR=1 and dL=1: dAtan is 0.5, atan(0.5)≈0.4636, so
				// dPhi≈1.5708−0.9273≈0.6435 rad. Since dAtan lies between 0 and 1 here, the clamp
				// only catches rounding.
				double dAtan = 1 - dL/(2*dR);
				double dPhi = Math.PI/2 - 2*Math.Atan(dAtan);
				if (dPhi<0) dPhi = 0;
				return dPhi;
			}
		}
		#endregion

		#region graph structure and calculations
		GeoCache _cache;
		private void ResetGeoCache() {
			_cache = null;
		}

		/// <summary>
		/// Unless forced, the cached result is reused. The leader point falls back from the start
		/// vertex to the end vertex and then to the plane origin, and the MText location replaces
		/// the text point.
		/// </summary>
		private GeoCache RegenGeoCache(bool bForceRegen) {
			if (_cache!=null && bForceRegen==false)
				return _cache;
			_cache = null;
			Plane plane = BaseEntity.GetPlane();
			int StartLead = this.StartLeaderIndex, EndLead = this.EndLeaderIndex;
			Point3d ptLeader = plane.PointOnPlane;
			if (StartLead>=0)
				ptLeader = BaseEntity.GetFirstVertex(StartLead);
			else if (EndLead>=0)
				ptLeader = BaseEntity.GetFirstVertex(EndLead);
			Point3d ptMText = ptLeader;
			MText mtext = BaseEntity.MText;
			if (mtext!=null) {
				ptMText = mtext.Location;
				mtext.Dispose();
				// if no leaders at all on this point - leader start point is undefined 
				if (StartLead<0 && EndLead<0) {
					// Without any leader line, a point one unit along the plane Y axis from the
					// text stands in as the shared brace end.
					ptLeader = ptMText + new Vector3d(plane, Vector2d.YAxis).GetNormal();
				}
			}
			IFragmentMarkStyle style = (IFragmentMarkStyle)Style;
			GeoCache c = new GeoCache {
				dR = style.BraceRadius*CurrentScale,
				ptStart = (StartLead>=0) ? BaseEntity.GetFirstVertex(StartLead) : ptLeader,
				ptEnd = (EndLead>=0) ? BaseEntity.GetFirstVertex(EndLead) : ptLeader,
				ptText = ptMText,
			};
			Vector3d vDir = c.ptEnd-c.ptStart;
			if (vDir.IsZeroLength())
				vDir = new Vector3d(plane, Vector2d.XAxis);
			// dL is measured before a missing end is extended below, so the halves and sweeps use
			// the unextended span.
			double dL = vDir.Length;
			c.vDir = vDir = vDir.GetNormal();
			// A missing end is pushed 2*dR outward along the direction so the brace still has
			// width.
			if (StartLead<0) c.ptStart = c.ptStart - vDir*2*c.dR;
			if (EndLead<0) c.ptEnd = c.ptEnd + vDir*2*c.dR;
			Vector3d vBraceNormal = vDir.RotateBy(Math.PI/2, plane.Normal);
			double dStartL = dL/2, dEndL = dL-dStartL;
			// The middle is offset opposite vBraceNormal by 2*dR, the depth of two arcs. Example:
			// ends (0,0) and (10,0), dR=1 and normal Z give vBraceNormal (0,1), a middle at (5,-2)
			// and sweeps of PI/2 for both 5-unit halves.
			c.ptBraceMiddle = c.ptStart + vDir*dStartL - vBraceNormal*2*c.dR;
			c.dStartAlpha = GetBraceAlpha(c.dR, dStartL);
			c.dEndAlpha = GetBraceAlpha(c.dR, dEndL);
			// Without a leader, the text point lies half a text height plus the scaled vertical
			// offset beyond the middle, on the bulge side.
			if (!UseLeader) c.ptText = c.ptBraceMiddle - vBraceNormal*(ScaledTextHeight/2 + style.VerticalTextOffset*CurrentScale);
			return _cache = c;
		}

		/// <summary>
		/// Each half is an arc at its outer end and an arc at the middle, both made at the origin
		/// and moved into place, joined by a line when they don't meet; a zero sweep becomes one
		/// straight line. Callers own and must dispose the returned entities.
		/// </summary>
		private List<Entity> GenerateBraceGeo() {
			GeoCache cache = RegenGeoCache(false);
			if (cache==null) return new List<Entity>();

			List<Entity> ents = new List<Entity>(6);
			Vector3d vNormal = BaseEntity.GetPlane().Normal.GetNormal();
			Vector3d vOuter = cache.vDir.RotateBy(Math.PI/2, vNormal);
			if (cache.dStartAlpha>0) {
				Arc start = new Arc(Point3d.Origin, cache.dR, 0, cache.dStartAlpha);
				Arc startMiddleArc = (Arc)start.Clone();
				start.TransformBy(Helpers.Geo.CSToWorld(cache.ptStart + cache.vDir*cache.dR, -cache.vDir, -vOuter, vNormal));
				startMiddleArc.TransformBy(Helpers.Geo.CSToWorld(cache.ptBraceMiddle - cache.vDir*cache.dR, cache.vDir, vOuter, vNormal));
				ents.Add(start);
				ents.Add(startMiddleArc);
				if (start.EndPoint!=startMiddleArc.EndPoint)
					ents.Add(new Line(start.EndPoint, startMiddleArc.EndPoint));
			}
			else {
				//full PI/2 - right angle
				ents.Add(new Line(cache.ptStart, cache.ptBraceMiddle));
			}

			if (cache.dEndAlpha>0) {
				Arc end = new Arc(Point3d.Origin, cache.dR, -cache.dEndAlpha, 0);
				Arc endMiddleArc = (Arc)end.Clone();
				end.TransformBy(Helpers.Geo.CSToWorld(cache.ptEnd - cache.vDir*cache.dR, cache.vDir, vOuter, vNormal));
				endMiddleArc.TransformBy(Helpers.Geo.CSToWorld(cache.ptBraceMiddle + cache.vDir*cache.dR, -cache.vDir, -vOuter, vNormal));
				ents.Add(end);
				ents.Add(endMiddleArc);
				if (end.StartPoint!=endMiddleArc.StartPoint)
					ents.Add(new Line(end.StartPoint, endMiddleArc.StartPoint));
			}
			else {
				//full PI/2 - right angle
				ents.Add(new Line(cache.ptEnd, cache.ptBraceMiddle));
			}

			foreach (Entity ent in ents) {
				// Copies the MLeader's entity properties, such as layer and color, onto every
				// generated piece.
				ent.SetPropertiesFrom(BaseEntity);
			}
			return ents;
		}

		/// <summary>
		/// Builds a label box around ptText, aligned with the plane X axis and padded by both text
		/// offsets on each side. A leader is refused when any box edge lies within
		/// MinimalLeaderOffset*scale of the brace middle. It is also refused when any corner lies
		/// on the chord side of the middle along the brace normal.
		/// </summary>
		private bool CalculateUseLeader(Point3d ptText, Point3d ptBraceMiddle, Vector3d vBraceDir) {
			bool bUseLeader = true;
			double DXTextLength = 0;
			if (string.IsNullOrEmpty(this.FragmentName)==false) {
				using (DBText text = new DBText{
					TextStyleId = this.TextStyle,
					Height = this.ScaledTextHeight,
					TextString = this.FragmentName
				}) {
					// The text's extents are taken with its default position, so MaxPoint.X serves
					// as its width; an empty name leaves the width 0.
					DXTextLength = text.GeometricExtents.MaxPoint.X;
				}
			}
			{
				IFragmentMarkStyle style = (IFragmentMarkStyle)Style;
				double scale = CurrentScale;
				Plane plane = BaseEntity.GetPlane();
				Vector3d vDir = new Vector3d(plane, Vector2d.XAxis).GetNormal();
				Vector3d vNormal = vDir.RotateBy(Math.PI/2, plane.Normal);
				double dHW = 2*style.HorizontalTextOffset*scale + DXTextLength;
				double dHH = 2*style.VerticalTextOffset*scale + ScaledTextHeight;
				Point3d ptMTextCS0 = ptText - vDir*(dHW/2) - vNormal*(dHH/2);
				Point3d[] ptHighlightArea = new Point3d[4] {
					ptMTextCS0,
					ptMTextCS0+dHW*vDir,
					ptMTextCS0+dHW*vDir+dHH*vNormal,
					ptMTextCS0+dHH*vNormal
				};
				{
					Vector3d vTextNormal = vBraceDir.RotateBy(Math.PI/2, plane.Normal);
					Vector3d vLeaderNormal = vTextNormal.GetNormal();
					double dLeaderLength = style.MinimalLeaderOffset*scale;
					for (int i=0; i<ptHighlightArea.Length; i++) {
						LineSegment3d line = new LineSegment3d(ptHighlightArea[i], ptHighlightArea[(i+1)%ptHighlightArea.Length]);
						if (line.GetDistanceTo(ptBraceMiddle) < dLeaderLength-Tolerance.Global.EqualPoint) {
							bUseLeader = false;
							break;
						}
						if ((ptBraceMiddle - ptHighlightArea[i]).DotProduct(vLeaderNormal) < -Tolerance.Global.EqualPoint) {
							bUseLeader = false;
							break;
						}
					}
					return bUseLeader;
				}
			}
		}

		/// <summary>
		/// Clears and refills either list when it is not null. Ents receives the label and, with a
		/// leader, an underline and a leader line to the brace middle. BBox receives the four mask
		/// corners only when there is text.
		/// </summary>
		private void GenerateTextBlock(List<Entity> Ents, Point3dCollection BBox) {
			if (Ents!=null)
				Ents.Clear();
			if (BBox!=null)
				BBox.Clear();
			GeoCache cache = RegenGeoCache(false);
			if (cache==null) return;
			DBText DXText = null;
			try {
				double TextLength = 0;
				double textHeight = this.ScaledTextHeight;
				if (string.IsNullOrEmpty(this.FragmentName)==false) {
					DXText = new DBText {
						TextStyleId = this.TextStyle,
						Height = textHeight,
						TextString = this.FragmentName,
						Position = Point3d.Origin,
						Normal = Vector3d.ZAxis,
						Rotation = 0
					};
					TextLength = DXText.GeometricExtents.MaxPoint.X;
				}
				{
					double dWhitespaceWidth = 0;
					double dWhitespaceHeight = 0;
					{
						IFragmentMarkStyle style = (IFragmentMarkStyle)Style;
						dWhitespaceWidth = CurrentScale * style.HorizontalTextOffset;
						dWhitespaceHeight = CurrentScale * style.VerticalTextOffset;
						{
							Plane plane = BaseEntity.GetPlane();
							Vector3d vNormal = cache.vDir.RotateBy(Math.PI/2, plane.Normal);
							if (UseLeader) {
								{
									Vector3d vDir = new Vector3d(plane, Vector2d.XAxis).GetNormal();
									Vector3d vNormal2 = vDir.RotateBy(Math.PI/2, plane.Normal);
									double dHW = 2*dWhitespaceWidth + TextLength;
									double dHH = 2*dWhitespaceHeight + textHeight;
									Point3d ptMTextCS0 = cache.ptText - vDir*(dHW/2) - vNormal2*(dHH/2);
									if (BBox!=null && DXText!=null) {
										BBox.Add(ptMTextCS0);
										BBox.Add(ptMTextCS0+dHW*vDir);
										BBox.Add(ptMTextCS0+dHW*vDir+dHH*vNormal2);
										BBox.Add(ptMTextCS0+dHH*vNormal2);
									}
									if (DXText!=null && Ents!=null) {
										DXText.TransformBy(Helpers.Geo.CSToWorld(cache.ptText - vDir*(TextLength/2) - vNormal2*(textHeight/2), vDir, vNormal2));
										Ents.Add(DXText);
										// Nulling DXText after handing it to Ents keeps the
										// finally block from disposing a returned entity.
										DXText = null;
									}
									if (Ents!=null) {
										Ents.Add(new Line(ptMTextCS0, ptMTextCS0+dHW*vDir));
										// The leader starts at whichever underline end is nearer
										// the brace middle; a tie picks the left end.
										Point3d ptHorNearest = (ptMTextCS0.DistanceTo(cache.ptBraceMiddle) <= (ptMTextCS0+dHW*vDir).DistanceTo(cache.ptBraceMiddle)) ? ptMTextCS0 : ptMTextCS0+dHW*vDir;

										Ents.Add(new Line(ptHorNearest, cache.ptBraceMiddle));
									}
								}
							}
							else {
								Vector3d vDir = cache.vDir;
								Vector3d vNormal2 = vNormal;
								// Without a leader the text runs along the brace direction, with
								// its band starting one vertical offset beyond the middle.
								Point3d ptTextCenterOrigin = cache.ptBraceMiddle - vDir*(TextLength/2) - vNormal2*(textHeight+dWhitespaceHeight);
								bool bMirroredText = false;
								Vector2d v2Dir = vDir.Convert2d(plane);
								if (v2Dir.X < -Tolerance.Global.EqualPoint)
									bMirroredText = true;
								else if (Math.Abs(v2Dir.X) < Tolerance.Global.EqualPoint)
									if (v2Dir.Y<0) bMirroredText = true;
								// A brace direction pointing toward negative plane X, or straight
								// down when X is near zero, flips both axes so the label does not
								// read upside down. The origin is then recomputed so the text
								// keeps the same band outside the brace.
								if (bMirroredText==true) {
									vDir = vDir.Negate();
									vNormal2 = vNormal2.Negate();
									ptTextCenterOrigin = cache.ptBraceMiddle - vDir*(TextLength/2) + vNormal2*dWhitespaceHeight;
								}
								if (BBox!=null && DXText!=null) {
									Point3d ptTextOrigin = ptTextCenterOrigin - vNormal2*dWhitespaceHeight - vDir*dWhitespaceWidth;
									double boxHeight = textHeight + 2*dWhitespaceHeight;
									double boxWidth = TextLength + 2*dWhitespaceWidth;
									BBox.Add(ptTextOrigin);
									BBox.Add(ptTextOrigin+vDir*boxWidth);
									BBox.Add(ptTextOrigin+vDir*boxWidth+vNormal2*boxHeight);
									BBox.Add(ptTextOrigin+vNormal2*boxHeight);
								}
								if (DXText!=null && Ents!=null) {
									DXText.TransformBy(Helpers.Geo.CSToWorld(ptTextCenterOrigin, vDir, vNormal2));
									Ents.Add(DXText);
									DXText = null;
								}
							}
							if (Ents!=null) {
								foreach (Entity ent in Ents)
									ent.SetPropertiesFrom(BaseEntity);
							}
						}
					}
				}
			}
			finally {
				if (DXText != null)
					DXText.Dispose();
			}
		}
		#endregion
		#region overrided methods
		public override string EntityName {
			get { return FragmentName; }
		}

		public override Guid GetClassID() {
			return new Guid("AD53F5B0-5D60-4f52-BA72-17B50ACD84C3");
		}

		/// <summary>
		/// Text and mask are drawn under one selection marker and brace pieces under another. The
		/// filled background polygon is drawn before the text only when MaskBackground is set, the
		/// entity is not being dragged and no proxy graphics are being saved; the old fill and
		/// color are restored afterwards.
		/// </summary>
		public override bool WorldDraw(WorldDraw cd) {
			cd.SubEntityTraits.SetSelectionMarker(new IntPtr(15001));
			if (BaseEntity.ContentType==ContentType.MTextContent) {
				List<Entity> textEnts = new List<Entity>();
				Point3dCollection BBox = null;
				if (MaskBackground && cd.IsDragging==false && cd.RegenType!=Autodesk.AutoCAD.GraphicsInterface.RegenType.SaveWorldDrawForProxy)
					BBox = new Point3dCollection();
				GenerateTextBlock(textEnts, BBox);
				if (BBox!=null && BBox.Count>=3) {
					FillType oldFill = cd.SubEntityTraits.FillType;
					EntityColor oldColor = cd.SubEntityTraits.TrueColor;
					cd.SubEntityTraits.FillType = FillType.FillAlways;
					cd.SubEntityTraits.TrueColor = Helpers.BackgroundHelper.GetBgColor(cd);
					cd.RawGeometry.Polygon(BBox);
					cd.SubEntityTraits.FillType = oldFill;
					cd.SubEntityTraits.TrueColor = oldColor;
				}

				if (textEnts!=null) {
					foreach (Entity Ent in textEnts) {
						Ent.WorldDraw(cd);
						Ent.Dispose();
					}
				}
			}

			cd.SubEntityTraits.SetSelectionMarker(new IntPtr(15002));
			foreach (Entity ent in GenerateBraceGeo()) {
				ent.WorldDraw(cd);
				ent.Dispose();
			}

			return true;
		}

		/// <summary>
		/// The pieces are not disposed here because they are handed to entitySet.
		/// </summary>
		public override void Explode(DBObjectCollection entitySet) {
			List<Entity> ents = new List<Entity>();
			GenerateTextBlock(ents, null);
			foreach (Entity ent in ents)
				entitySet.Add(ent);
			foreach (Entity ent in GenerateBraceGeo())
				entitySet.Add(ent);
		}

		/// <summary>
		/// The mark grip is added only when the text point differs from both ends, and the end grip
		/// only when the ends differ.
		/// </summary>
		public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags) {
			GeoCache cache = RegenGeoCache(false);
			if (cache==null) return;
			if (cache.ptText!=cache.ptStart && cache.ptText!=cache.ptEnd) 
				grips.Add(new TelrarexGripData { Id=GripIdMark, GripPoint=cache.ptText });
			grips.Add(new TelrarexGripData { Id=GripIdLeader, GripPoint=cache.ptStart });
			if (cache.ptEnd!=cache.ptStart)
				grips.Add(new TelrarexGripData { Id=GripIdContinuousNode, GripPoint=cache.ptEnd });
		}

		/// <summary>
		/// Forces a regeneration first. A target point on the chord side, opposite the bulge, swaps
		/// the start and end points. The direction and its normal then flip, so the brace bulges
		/// toward the text, and the geometry is regenerated again. A rejected leader snaps the text
		/// under the middle at the same spot RegenGeoCache uses.
		/// </summary>
		public void MoveContentsSmart(Point3d ptNew) {
			GeoCache cache = RegenGeoCache(true);
			if (cache!=null) {
				Plane plane = BaseEntity.GetPlane();
				if (cache.vDir.RotateBy(Math.PI/2, plane.Normal).DotProduct(cache.ptStart - ptNew) < -double.Epsilon) {
					this.StartPoint = cache.ptEnd;
					this.EndPoint = cache.ptStart;
					cache = RegenGeoCache(true);
				}
				bool bUseLeader = CalculateUseLeader(ptNew, cache.ptBraceMiddle, cache.vDir);
				if (bUseLeader==false) {
					Vector3d vNormal = cache.vDir.RotateBy(Math.PI/2, plane.Normal);
					IFragmentMarkStyle style = (IFragmentMarkStyle)Style;
					ptNew = cache.ptBraceMiddle - vNormal*((this.ScaledTextHeight/2) + style.VerticalTextOffset * CurrentScale);
				}
				this.UseLeader = bUseLeader;
			}
			this.ContentsPosition = ptNew;
		}

		/// <summary>
		/// The mark grip prefers AlternateBasePoint when it is set. Zero offsets on the leader
		/// grips are ignored, and a missing leader line is added instead of moved. The cache is
		/// cleared after each grip so later grips see fresh geometry, and SaveXProp runs once at
		/// the end.
		/// </summary>
		public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags) {
			foreach (TelrarexGripData grip in grips) {
				switch (grip.Id) {
					case GripIdMark: {
						Point3d ptNew = (grip.AlternateBasePoint ?? grip.GripPoint) + offset;
						MoveContentsSmart(ptNew);
						break;
					}
					case GripIdLeader: {
						if (offset.IsZeroLength()==false) {
							Point3d ptLeader = grip.GripPoint + offset;
							if (this.StartLeaderIndex < 0) {
								BaseEntity.AddLeaderLine(ptLeader);
							}
							else {
								this.StartPoint = ptLeader;
								MoveContentsSmart(ContentsPosition);
							}
						}
						break;
					}
					case GripIdContinuousNode: {
						if (offset.IsZeroLength()==false) {
							Point3d ptLeader = grip.GripPoint + offset;
							if (this.EndLeaderIndex < 0) {
								BaseEntity.AddLeaderLine(ptLeader);
							}
							else {
								this.EndPoint = ptLeader;
								MoveContentsSmart(ContentsPosition);
							}
						}
						break;
					}
					default:
						break;
				}
				ResetGeoCache();
			}
			SaveXProp();
		}

		/// <summary>
		/// End snapping offers both brace ends and the middle, insertion snapping offers the
		/// contents position, and other modes add nothing.
		/// </summary>
		public override void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds) {
			GeoCache cache = RegenGeoCache(false);
			switch (snapMode) {
				case ObjectSnapModes.ModeEnd: {
					if (cache==null) break;
					snapPoints.Add(cache.ptStart);
					snapPoints.Add(cache.ptEnd);
					snapPoints.Add(cache.ptBraceMiddle);
					break;
				}
				case ObjectSnapModes.ModeIns:
					snapPoints.Add(ContentsPosition);
					break;
			}
			
		}

		public override void TransformBy(Matrix3d transform) {
			base.TransformBy(transform);
			// A mirroring transform would flip the bulge side, since that side comes from the
			// start-to-end direction. Swapping the two first vertices restores it; for example,
			// after mirroring about Y the ends (0,0) and (-10,0) become a start of (-10,0) and an
			// end of (0,0), keeping the middle at negative Y.
			if (transform.GetDeterminant() < 0) {
				int idxStart = this.StartLeaderIndex, idxEnd = this.EndLeaderIndex;
				if (idxStart >= 0 && idxEnd >= 0 && idxStart!=idxEnd) {
					Point3d ptStart = BaseEntity.GetVertex(idxStart, 0), ptEnd = BaseEntity.GetVertex(idxEnd, 0);
					BaseEntity.SetVertex(idxStart, 0, ptEnd);
					BaseEntity.SetVertex(idxEnd, 0, ptStart);
				}
			}
		}
		#endregion

		/// <summary>
		/// Forces MText content, a positive text height, horizontal attachment, no dogleg or
		/// landing, and top-of-top attachment on both sides.
		/// </summary>
		public override bool Validate() {
			if (!base.Validate()) return false;
			MLeader mleader = BaseEntity;

			if (mleader.ContentType != ContentType.MTextContent) {
				mleader.ContentType = ContentType.MTextContent;
				using (MText txt = new MText())
					mleader.MText = txt;
			}
			else {
				MText txt = null;
				try {
					// If reading the MText throws, an empty MText is assigned; whichever object
					// was used is disposed afterwards.
					txt = mleader.MText;
				}
				catch (System.Exception) {
					txt = new MText();
					mleader.MText = txt;
				}
				finally {
					if (txt!=null) txt.Dispose();
				}
			}

			if (mleader.TextHeight<=0)
				mleader.TextHeight = 1;

			mleader.TextAttachmentDirection = TextAttachmentDirection.AttachmentHorizontal;
			mleader.EnableDogleg = false;
			mleader.EnableLanding = false;

			mleader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.LeftLeader);
			mleader.SetTextAttachmentType(TextAttachmentType.AttachmentTopOfTop, LeaderDirectionType.RightLeader);

			{
				List<int> Leaders = new List<int>(2);
				foreach (int i in mleader.GetLeaderIndexes()) {
					foreach (int j in mleader.GetLeaderLineIndexes(i)) {
						// The first two lines with at least two vertices are kept, and every other
						// line is removed.
						if (Leaders.Count >= 2 || mleader.VerticesCount(j)< 2)
							mleader.RemoveLeaderLine(j);
						else
							Leaders.Add(j);
					}
				}
				if (Leaders.Count < 2) { //file is corrupted, but we can surely fix it
					Plane plane = mleader.GetPlane();
					Vector3d vDir = new Vector3d(plane, Vector2d.XAxis).GetNormal();
					Vector3d vNormal = new Vector3d(plane, Vector2d.YAxis).GetNormal();
					double unit = 1;
					// With one line at P, a second is added at P plus 4 along plane X. With none,
					// two lines are added 2 units either side of a point one unit along Y from the
					// text location.
					if (Leaders.Count==1) {
						Point3d ptLeader = mleader.GetFirstVertex(Leaders[0]);
						Leaders.Add(mleader.AddLeaderLine(ptLeader + 4*unit*vDir));
						
					}
					else if (Leaders.Count==0) {
						Point3d ptRealLocation = mleader.TextLocation + unit*vNormal;
						Leaders.Add(mleader.AddLeaderLine(ptRealLocation - 2*unit*vDir));
						Leaders.Add(mleader.AddLeaderLine(ptRealLocation + 2*unit*vDir));
					}
				}
			}

			return true;
		}
	}
}
