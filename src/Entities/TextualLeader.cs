/*
 * Builds text labels on an MLeader with MText content, adding left/right alignment, a second
 * smaller text height and a contents rotation stored as extended properties. Positions are taken
 * from the first leader line: its last vertex is where the contents sit and its first vertex is
 * the arrow end, with a fallback to the left connection point when there is no line. Validate
 * normalises the entity to MText content and, except for multi-leaders, to one leader with one
 * line of at least two vertices. Mirroring transforms recompute the rotation, which can flip the
 * alignment, and the text block helper gathers heights, offsets and position scaled for drawing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Telrarex.Helpers;
using Telrarex.Styles;
using global::Autodesk.AutoCAD.Runtime;
using global::Autodesk.AutoCAD.Geometry;
using global::Autodesk.AutoCAD.DatabaseServices;

namespace Telrarex.Entities
{
	public class TextualLeader : MLeaderWrapper, ITextualLeader
	{
		private double _textHeightSmall;
		/// <summary>
		/// -1 marks a rotation that has not been set yet, so the first assignment never toggles the
		/// alignment.
		/// </summary>
		private double _contRotation = -1d;
		protected internal TextualLeader(Entity acadEnt)
			: base(acadEnt)
		{
		}
		protected internal TextualLeader(Entity acadEnt, Overrule overrule)
			: base(acadEnt, overrule)
		{
		}
		public TextAlignmentType TextAlignment
		{
			get
			{
				OnProperty();
				return BaseEntity.TextAlignmentType;
			}
			set
			{
				OnProperty();
				BaseEntity.TextAlignmentType = value;
			}
		}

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
				if (value <= double.Epsilon)
				{
					throw new global::Autodesk.AutoCAD.Runtime.Exception((ErrorStatus)151);
				}
				_textHeightSmall = value;
			}
		}
		
		[XProperty(1040, 0.0)]
		public double ContentsRotation
		{
			get
			{
				OnProperty();
				return _contRotation;
			}
			set
			{
				OnProperty();
				// A negative product of cosines means the text turns from pointing right to
				// pointing left or back, e.g. 0 to pi gives 1 times -1, so the alignment is
				// swapped; 0 to pi/2 gives a product of about zero and keeps it.
				if (_contRotation != -1.0 && Math.Cos(_contRotation) * Math.Cos(value) < -double.Epsilon)
				{
					TextAlignment = TextBlockHelper.ToggleAlignmentLeftRight(TextAlignment);
				}
				_contRotation = value;
			}
		}

		/// <summary>
		/// Returns the first line of the first leader, or -1 when there is no leader or that leader
		/// has no lines.
		/// </summary>
		internal int GetFirstLeaderLineIndex()
		{
			ArrayList leaderIndexes = BaseEntity.GetLeaderIndexes();
			ArrayList leaderLineIndexes;
			if (leaderIndexes.Count > 0)
			{
				leaderLineIndexes = BaseEntity.GetLeaderLineIndexes((int)leaderIndexes[0]);
				if (leaderLineIndexes.Count > 0)
				{
					return (int)leaderLineIndexes[0];
				}
			}
			return -1;
		}

		/// <summary>
		/// Flattens the line indices of every leader, in leader order.
		/// </summary>
		internal List<int> GetLeaderLineIndexes()
		{
			var result = new List<int>();
            foreach (int index in BaseEntity.GetLeaderIndexes())
            {
            	foreach (int line in BaseEntity.GetLeaderLineIndexes(index))
                {
            		result.Add(line);
                } 
            }
            return result;
		}

		public virtual global::Autodesk.AutoCAD.Geometry.Point3d ContentsPosition
		{
			get
			{
				int firstLeaderLineIndex = GetFirstLeaderLineIndex();
				if (firstLeaderLineIndex >= 0)
				{
					return BaseEntity.GetLastVertex(firstLeaderLineIndex);
				}
				// Without a leader line, the point is the connection point on the side facing the
				// plane's negative X direction.
				return BaseEntity.ConnectionPoint(
				    new Vector3d(
				        BaseEntity.GetPlane(), 
				        -Vector2d.XAxis));
			}
			set
			{
				int firstLeaderLineIndex = GetFirstLeaderLineIndex();
				if (firstLeaderLineIndex >= 0)
				{
					BaseEntity.SetLastVertex(firstLeaderLineIndex, value);
					return;
				}
				global::Autodesk.AutoCAD.Geometry.Point3d p = BaseEntity.ConnectionPoint(
				    new Vector3d(
				        BaseEntity.GetPlane(), 
				        -Vector2d.XAxis));
				// Shifts the text by the gap between the current connection point and the
				// requested one, so that connection point lands on the value.
				BaseEntity.TextLocation += value - p;
			}
		}

		protected virtual global::Autodesk.AutoCAD.Geometry.Point3d FirstConnectionPoint
		{
			get
			{
				int firstLeaderLineIndex = GetFirstLeaderLineIndex();
				if (firstLeaderLineIndex >= 0)
				{
					return BaseEntity.GetFirstVertex(firstLeaderLineIndex);
				}
				// With no leader line the arrow end coincides with the contents position.
				return ContentsPosition;
			}
			set
			{
				int firstLeaderLineIndex = GetFirstLeaderLineIndex();
				if (firstLeaderLineIndex >= 0)
				{
					BaseEntity.SetFirstVertex(firstLeaderLineIndex, value);
					return;
				}
				// Setting the arrow end on an entity without lines creates a new leader line
				// starting there.
				BaseEntity.AddLeaderLine(value);
			}
		}
		
		public override void TransformBy(Matrix3d transform)
		{
			// Only mirroring transforms, which have a negative determinant, need the rotation
			// recomputed.
			if (transform.GetDeterminant() >= 0.0)
			{
				base.TransformBy(transform);
				return;
			}
			// The rotation direction is captured as a 3D vector in the plane before the transform,
			// because the entity's plane changes with it.
			Vector3d zeroAngleContentsRotation = new Vector3d(
			    BaseEntity.GetPlane(), 
			    Vector2d.XAxis.RotateBy(ContentsRotation));
			base.TransformBy(transform);
			// Extended properties are loaded so the setter compares against the stored rotation
			// and may toggle the alignment, and are saved so the new rotation and alignment
			// persist.
			LoadXProp();
			ContentsRotation = (transform * zeroAngleContentsRotation)
				.Convert2d(BaseEntity.GetPlane()).Angle;
			SaveXProp();
		}
		
		public override bool Validate()
		{
			if (!base.Validate())
			{
				return false;
			}
			MLeader mleader = BaseEntity;
			
			// Dogleg and landing are switched off so the leader line ends directly at the
			// contents.
			mleader.EnableDogleg = false;
			mleader.DoglegLength = 1.0;
			mleader.EnableLanding = false;
			mleader.LandingGap = 0.0;
			
			if (mleader.ContentType != ContentType.MTextContent)
			{
				mleader.ContentType = ContentType.MTextContent;
				using (MText mText = new MText())
				{
					mleader.MText = mText;
				}
			}
			else
			{
				// Reading MText can throw on a damaged entity; in that case a fresh MText is
				// assigned, and either instance is disposed afterward.
				MText mText = null;
				try
				{
					mText = mleader.MText;
				}
				catch (System.Exception)
				{
					mText = new MText();
					mleader.MText = mText;
				}
				finally
				{
					if (mText != null)
					{
						mText.Dispose();
					}
				}
			}
			if (mleader.TextHeight <= 0.0)
			{
				mleader.TextHeight = 1.0;
			}
			
			// Multi-leaders keep all leaders and lines, and multi-leaders, LevelMarkOnPlan and
			// RevisionMark may exist with no leader at all.
			bool isMultiLeader = this is IMultiLeader;
			{
				bool allowsNoLeader = isMultiLeader || (this is LevelMarkOnPlan) || (this is RevisionMark);
				{
					ArrayList leaderIndexes = mleader.GetLeaderIndexes();
					if (!isMultiLeader)
					{
						// Removal starts at 1, so the first leader is the one kept; the list still
						// holds the removed indices, but only index 0 is read later.
						for (var i = 1; i < leaderIndexes.Count; i++)
						{
							mleader.RemoveLeader((int)leaderIndexes[i]);
						}
					}
					
					if (leaderIndexes.Count == 0 && !allowsNoLeader)
					{
						leaderIndexes.Add(mleader.AddLeader());
					}
					
					if (leaderIndexes.Count > 0)
					{
						int leaderIndex = (int)leaderIndexes[0];
						ArrayList leaderLineIndexes = mleader.GetLeaderLineIndexes(leaderIndex);
						
						if (leaderLineIndexes.Count == 0 && !allowsNoLeader)
						{
							leaderLineIndexes.Add(mleader.AddLeaderLine(leaderIndex));
						}
						
						if (leaderLineIndexes.Count > 0)
						{
							int i;
							if (!isMultiLeader)
							{
								for (i = 1; i < leaderLineIndexes.Count; i++)
								{
									mleader.RemoveLeaderLine((int)leaderLineIndexes[i]);
								}
							}
							int leaderLineIndex = (int)leaderLineIndexes[0];
							int verticesCount = mleader.VerticesCount(leaderLineIndex);
							// Lines with fewer than two vertices get a unit segment along X from
							// the origin.
							if (verticesCount < 2)
							{
								mleader.AddLastVertex(leaderLineIndex, global::Autodesk.AutoCAD.Geometry.Point3d.Origin);
								mleader.AddLastVertex(leaderLineIndex, global::Autodesk.AutoCAD.Geometry.Point3d.Origin + Vector3d.XAxis);
							}
						}
					}
					// Returns true whenever the base validation passes, after all repairs.
					return true;
				}
			}
		}

		public override void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, global::Autodesk.AutoCAD.Geometry.Point3d pickPoint, global::Autodesk.AutoCAD.Geometry.Point3d lastPoint, Matrix3d viewTransform, global::Autodesk.AutoCAD.Geometry.Point3dCollection snapPoints, IntegerCollection geometryIds)
		{
			switch (snapMode)
			{
			// Endpoint snaps offer the arrow end of every line for multi-leaders, or of the first
			// line otherwise, plus the contents position.
			case ObjectSnapModes.ModeEnd:
				if (this is IMultiLeader)
				{
					foreach (int leaderLineIndex in GetLeaderLineIndexes())
                    {
						snapPoints.Add(BaseEntity.GetFirstVertex(leaderLineIndex));
                    }
				}
				else
				{
					int firstLeaderLineIndex = GetFirstLeaderLineIndex();
					if (firstLeaderLineIndex >= 0)
					{
						snapPoints.Add(BaseEntity.GetFirstVertex(firstLeaderLineIndex));
					}
				}
				snapPoints.Add(ContentsPosition);
				break;
			case ObjectSnapModes.ModeNode:
				break;
			case ObjectSnapModes.ModePerpendicular:
				break;
			}
		}
		
		/// <summary>
		/// Finds the point on the line through start and end with the same in-plane Y coordinate as
		/// point, using t = (v·Y)/(dir·Y); with a Z normal, start at the origin, end (1,1,0) and
		/// point (0,2,0) this gives (2,2,0). A line parallel to the plane's X axis falls back to
		/// perpendicular projection.
		/// </summary>
		internal static global::Autodesk.AutoCAD.Geometry.Point3d GetProjectedPoint(global::Autodesk.AutoCAD.Geometry.Point3d point, global::Autodesk.AutoCAD.Geometry.Point3d start, global::Autodesk.AutoCAD.Geometry.Point3d end, Vector3d normal)
		{
			Vector3d vector3d = end - start;
			Vector3d normal2 = vector3d.GetNormal();
			Vector3d vector3d2 = point - start;
			global::Autodesk.AutoCAD.Geometry.Plane plane = new global::Autodesk.AutoCAD.Geometry.Plane(global::Autodesk.AutoCAD.Geometry.Point3d.Origin, normal);
			Vector3d normal3 = new Vector3d(plane, Vector2d.YAxis).GetNormal();
			double d = normal2.DotProduct(normal3);
			if (Math.Abs(d) < global::Autodesk.AutoCAD.Geometry.Tolerance.Global.EqualPoint)
			{
				return start + vector3d2.DotProduct(normal2) * normal2;
			}
			double d2 = vector3d2.DotProduct(normal3) / d;
			return start + d2 * normal2;
		}
		
		protected internal TextBlockHelper implGetTextBlockHelper(bool bUseSmallHeight, string sText1, string sText2)
		{
			global::Autodesk.AutoCAD.Geometry.Plane plane = BaseEntity.GetPlane();
			// Scale for offsets and the small height combines the overall scale with the length of
			// the plane's X axis, e.g. 100 times 1 turns a small height of 2.5 into 250.
			var scale = OverallScale * new Vector3d(plane, Vector2d.XAxis).Length;
			// TextHeight divides by _overallScale, so multiplying it back gives the height stored
			// on the entity.
			double textHeight = TextHeight * this._overallScale;
			// Without the small height the second line uses the main height.
			double smallTextHeight = bUseSmallHeight ? this.TextHeightSmall * scale : textHeight;
			var textBlock = new TextBlockHelper
			{
			    Text = sText1,
			    Text2 = sText2,
			    TextStyle = TextStyle,
			    TextHeight = textHeight,
			    TextHeight2 = smallTextHeight,
			    Alignment = TextAlignment,
			    MaskBackground = MaskBackground,
			    Plane = plane,
			    Position = ContentsPosition.Convert2d(plane),
			    Rotation = ContentsRotation,
			    Owner = BaseEntity
			};
			Style style = Style;
			if (style != null)
			{
				// Offsets and gaps come from the style only when it implements the matching
				// interface, and are scaled like the small height.
				var offsetsSubStyle = style as ITextualOffsetsSubStyle;
				if (offsetsSubStyle != null)
				{
					textBlock.HorizontalOffset = offsetsSubStyle.HorizontalTextOffset * scale;
					textBlock.VerticalOffset = offsetsSubStyle.VerticalTextOffset * scale;
				}
				var itextualGapSubStyle = style as ITextualGapSubStyle;
				if (itextualGapSubStyle != null)
				{
					textBlock.HorizontalGap = itextualGapSubStyle.HorizontalTextGap * scale;
				}
			}
			return textBlock;
		}
	}
}
