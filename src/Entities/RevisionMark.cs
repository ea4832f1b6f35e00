/*
 * Draws and edits a revision mark. The mark is a 60-degree rhombus sized around the main text,
 * with an optional smaller comment to its lower right on an underline, and a straight leader line
 * from ContentsPosition to each leader line's first vertex. CenterPoint places the rhombus
 * relative to ContentsPosition, using either the comment width or the first leader's direction.
 * ExplodeBorder and ExplodeText build temporary lines and DBText from that center for WorldDraw,
 * Explode and grip placement. Grips map to ContentsPosition (Id 0), adding a leader (Id 1), and
 * each leader line's first vertex in flattened order (Id 2 onward); moved points may be snapped to
 * discrete angles by AngularStep.
 */
namespace Telrarex.Entities
{
	using System;
	using System.Linq;
	using System.Runtime.InteropServices;

	using Autodesk.AutoCAD.ApplicationServices;
	using Autodesk.AutoCAD.Colors;
	using Autodesk.AutoCAD.DatabaseServices;
	using Autodesk.AutoCAD.Geometry;
	using Autodesk.AutoCAD.GraphicsInterface;
	using Autodesk.AutoCAD.Runtime;
	using GripPoints;
	using Helpers;
	using System.Text.RegularExpressions;

	/// <summary>
	/// This class represents Telrarex revision mark.
	/// </summary>
	public partial class RevisionMark : TextualLeader, IRevisionMark
	{
		#region fields

		/// <summary>
		/// Slant of the rhombus sides, 60 degrees; its tangent and that of its 30-degree complement
		/// give the corner offsets in CenterPoint and ExplodeBorder, and directions holds unit
		/// vectors at this angle.
		/// </summary>
		private const double FIRST_LEADER_ANGLE = (Math.PI / 3d);
		/// <summary>
		/// Padding added above and below the text inside the rhombus, multiplied by OverallScale
		/// and doubled in RhombusHeight.
		/// </summary>
		private const double BORDER_OFFSET = 0.7;

		/// <summary>
		/// Static, so shared by every instance; holds the successor of the last MainText that was
		/// set, starting at "1".
		/// </summary>
		public static string RevisionMarkName = "1";

		private RevisionMarkAngularStep m_angularStep;
		#endregion

		#region constructors

		public RevisionMark(Entity acadEnt) : base(acadEnt) { }

		public RevisionMark(Entity acadEnt, Overrule overrule) : base(acadEnt, overrule) { }
		#endregion

		#region properties

		/// <summary>
		/// Gets entity name for show to user
		/// </summary>
		public override String EntityName
		{
			get
			{
				return Properties.Resources.RevisionMark;
			}
		}

		#region rm properties

		public string MainText
		{
			get
			{
				return this.Get2TextParts()[0];
			}
			set
			{
				// CommentText is read before the write, so the comment part is kept unchanged.
				this.Set2TextParts(value, this.CommentText);

				// Seed the shared name with this text and advance it, e.g. setting "5" leaves
				// RevisionMarkName as "6".
				RevisionMarkName = value;
				RevisionMark.IncrementRevisionMarkName();
			}
		}

		/// <summary>
		/// Advances RevisionMarkName by its trailing ".n" sub-number if present, else by its
		/// leading number: "12" becomes "13", "12a" becomes "13a", "3A.4" becomes "3A.5", "3.4.5"
		/// becomes "3.4.6". A name not starting with a digit is left as it is, and leading zeros
		/// are lost ("007" becomes "8").
		/// </summary>
		internal static void IncrementRevisionMarkName()
		{
			try
			{
				// The lazy middle group lets the optional last dot-plus-digits be captured
				// separately as the sub-number.
				var pattern = @"^(\d+)(.*?)(\.\d+)?$";
				var regex = new Regex(pattern);

				var match = regex.Match(RevisionMark.RevisionMarkName);

				if (match.Success)
				{
					var groups = match.Groups;
					var part1 = groups[1].Value;
					var part2 = groups[2].Value;
					var part3 = groups[3].Value;

					if (!string.IsNullOrEmpty(part3))
					{
						//перенумеровываем подномер
						var len = part3.Length;
						part3 = part3.Substring(1, len - 1);

						// Digits outside the long range throw here, as they can in the main-number
						// parse, and the empty catch then leaves the name unchanged.
						var subnumber = long.Parse(part3);
						subnumber++;

						part3 = "." + subnumber.ToString();
					}
					else
					{
						//перенумеровываем основной номер
						var number = long.Parse(part1);
						number++;
						part1 = number.ToString();
					}

					// The middle text is carried over unchanged between the number and the
					// sub-number.
					RevisionMark.RevisionMarkName = part1 + part2 + part3;
				}
			}
			catch
			{
			}
		}
		public string CommentText
		{
			get
			{
				return this.Get2TextParts()[1];
			}

			set
			{
				this.Set2TextParts(this.MainText, value);
			}
		}

		[XProperty(1070, RevisionMarkAngularStep.None)]
		public RevisionMarkAngularStep AngularStep
		{
			get
			{
				OnProperty();
				return this.m_angularStep;
			}

			set
			{
				OnProperty();
				this.m_angularStep = value;
			}
		}

		#endregion

		#region private properties

		private double ScaledTextHeightSmall
		{
			get
			{
				return (this.TextHeightSmall * this._overallScale);
			}
		}

		private double ScaledHorizontalCommentIndent
		{
			get
			{
				// Returns 0 when the style is not a RevisionMarkStyle, so the comment gets no
				// offset.
				var style = this.Style as Styles.RevisionMarkStyle;
				if (style != null)
				{
					return (style.HorizontalTextOffset * this._overallScale);
				}

				return 0;
			}
		}

		private double ScaledVerticalCommentIndent
		{
			get
			{
				var style = this.Style as Styles.RevisionMarkStyle;
				if (style != null)
				{
					return (style.VerticalTextOffset * this._overallScale);
				}

				return 0;
			}
		}

		/// <summary>
		/// Horizontal distance from the rhombus's bottom-right corner to the comment start. The
		/// right edge leans right by rise/tan60, so the comment, lifted by its height plus vertical
		/// offset, is pushed past it; the horizontal offset divided by sin60 yields that much
		/// perpendicular gap from the slanted edge. E.g. small height 1.8 and offsets 0.5 and 0.5:
		/// 2.3/1.732 + 0.5/0.866 ≈ 1.33 + 0.58 = 1.91.
		/// </summary>
		private double CommentIndent
		{
			get
			{
				return ((this.ScaledTextHeightSmall + this.ScaledVerticalCommentIndent) / Math.Tan(FIRST_LEADER_ANGLE) + this.ScaledHorizontalCommentIndent / Math.Sin(FIRST_LEADER_ANGLE));
			}
		}

		private double RhombusHeight
		{
			get
			{
				// Distance between top and bottom edges: the larger of text height and text width,
				// plus padding on both sides; e.g. height 2.5, width 1.8, scale 1 gives 2.5 + 1.4
				// = 3.9.
				return (Math.Max(this.ScaledTextHeight, this.TextWidth) + BORDER_OFFSET * this.OverallScale * 2.0);
			}
		}

		private Point3d CenterPoint
		{
			get
			{
				// Half-height times tan30 and tan60 are the x offsets of the near and far corners;
				// for half-height 1 they are about 0.577 and 1.732.
				var halfHeight = this.RhombusHeight * 0.5;
				var horzSize = halfHeight * Math.Tan(Math.PI / 6.0);
				var vertSize = halfHeight * Math.Tan(FIRST_LEADER_ANGLE);

				var plane = this.BaseEntity.GetPlane();
				var cs = plane.GetCoordinateSystem();
				var yDir = cs.Yaxis.GetNormal();
				var xDir = cs.Xaxis.GetNormal();
				// Length the plane gives a unit X vector, used to scale the comment size.
				var scale = new Vector3d(plane, Vector2d.XAxis).Length;

				var result = this.ContentsPosition;
				// With a comment, the center goes one comment length plus horzSize left and half a
				// height up, which puts ExplodeBorder's bottom-right corner pt2 one comment length
				// left of ContentsPosition, so its underline runs back to that position.
				if (!string.IsNullOrEmpty(this.CommentText))
				{
					var commentSize = (this.CommentIndent + this.CommentWidth + this.ScaledHorizontalCommentIndent);
					commentSize *= scale;
					result -= (commentSize + horzSize) * xDir;
					result += halfHeight * yDir;
				}
				else
				{
					// Without a comment the first leader's direction picks the corner placed on
					// ContentsPosition: 0 gives bottom-right pt2, 1 bottom-left pt3, 2 top-left
					// pt4, 3 top-right pt1, using ExplodeBorder's names.
					var firstLeaderIndex = this.GetFirstLeaderLineIndex();
					var direction = this.GetLeaderDirection(firstLeaderIndex);

					switch (direction)
					{
						case 0:
							result += xDir * -horzSize + yDir * halfHeight;
							break;

						case 1:
							result += xDir * vertSize + yDir * halfHeight;
							break;

						case 2:
							result += xDir * horzSize + yDir * -halfHeight;
							break;

						case 3:
							result += xDir * -vertSize + yDir * -halfHeight;
							break;
					}
				}
				return result;
			}
		}
		#endregion

		#region methods

		/// <summary>
		/// Gets the ClassID for the isntance of Revision Mark
		/// </summary>
		public override Guid GetClassID()
		{
			return new Guid("57416D7E-6333-4ef3-BBA4-B0DAB4BA5C96");
		}

		/// <summary>
		/// Gets grip points
		/// </summary>
		public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
		{
			// Position grip
			var grip = new TelrarexGripData()
			{
				GripPoint = this.ContentsPosition,
				Id = 0
			};
			grips.Add(grip);

			// The border lines are built only to get the corners pt1..pt4 in order and are
			// disposed at once; the add-leader grip takes the corner indexed by the first leader's
			// direction.
			var endPoints = new Point3dCollection();
			var objSet = new DBObjectCollection();
			this.ExplodeBorder(objSet, this.CenterPoint, ref endPoints);
			foreach (DBObject obj in objSet)
			{
				obj.Dispose();
			}

			var firstLeaderDirection = this.GetLeaderDirection(this.GetFirstLeaderLineIndex());

			// Endpoint of first leader grip
			var gripEndPoint = new TelrarexAddRemoveGripData()
			{
				GripPoint = endPoints[firstLeaderDirection],
				Id = 1,
				AlternateBasePoint = this.ContentsPosition,
			};
			grips.Add(gripEndPoint);

			// One grip per leader line in the flattened order used by GetLeaderVertex and
			// SetLeaderVertex, so Id minus 2 is the index in that order.
			for (var index = 0; index < this.GetNumLeaders(); index++)
			{
				grip = new TelrarexGripData()
				{
					GripPoint = this.GetLeaderVertex(index),
					Id = index + 2
				};

				grips.Add(grip);
			}
		}

		public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
		{
			// A zero offset changes nothing, so even SaveXProp is skipped.
			if (offset.IsZeroLength())
			{
				return;
			}

			foreach (TelrarexGripData grip in grips)
			{
				if (grip.Id == 0)
				{
					this.ContentsPosition += offset;
				}
				else if (grip.Id == 1)
				{
					// The add grip carries ContentsPosition as its alternate base, so the new
					// leader line goes to ContentsPosition plus the drag offset, snapped by
					// AngularStep.
					var point = (grip.AlternateBasePoint ?? grip.GripPoint) + offset;
					point = this.ProjectPointOnDiscreteDirection(point);
					BaseEntity.AddLeaderLine(point);
				}
				else
				{
					// Other grips move one leader line's first vertex, found by Id minus 2.
					var point = this.GetLeaderVertex(grip.Id - 2) + offset;
					point = this.ProjectPointOnDiscreteDirection(point);
					this.SetLeaderVertex(grip.Id - 2, point);
				}
			}

			this.SaveXProp();
		}

		/// <summary>
		/// Projects point orthogonally onto the line through the first leader line's first vertex
		/// along that leader's direction; with a negative first-leader index the point is returned
		/// as is.
		/// </summary>
		internal Point3d ProjectPointOnFirstLeaderDirection(Point3d point)
		{
			var firstLeaderIndex = this.GetFirstLeaderLineIndex();
			if (firstLeaderIndex >= 0)
			{
				var firstLeaderDirection = this.GetLeaderDirection(firstLeaderIndex);
				var vector = new Vector3d(this.BaseEntity.GetPlane(), directions[firstLeaderDirection]).GetNormal();
				var rootPoint = this.BaseEntity.GetFirstVertex(firstLeaderIndex);

				return rootPoint + vector * (point - rootPoint).DotProduct(vector);
			}

			return point;
		}

		/// <summary>
		/// Snaps point to the nearest of 2×AngularStep rays from ContentsPosition spaced
		/// π/AngularStep apart, keeping only the distance along that ray. E.g. if AngularStep casts
		/// to 4, rays are 45 degrees apart and a point at 50 degrees and distance 10 lands on the
		/// 45-degree ray at 10·cos5° ≈ 9.96.
		/// </summary>
		internal Point3d ProjectPointOnDiscreteDirection(Point3d point)
		{
			if (this.AngularStep == RevisionMarkAngularStep.None)
			{
				return point;
			}

			var step = Math.PI / (double)this.AngularStep;

			var searchVector = point - this.ContentsPosition;
			var curVector = searchVector.Convert2d(this.BaseEntity.GetPlane());
			var newVector = Vector2d.XAxis;
			for (var pass = 0; pass < (int)this.AngularStep * 2; pass++)
			{
				var currentVector = new Vector2d(Math.Cos(step * pass), Math.Sin(step * pass));
				// GetAngleTo is unsigned, so this accepts half a step on either side of a ray; if
				// no ray matches, XAxis is kept.
				if (curVector.GetAngleTo(currentVector) < (step / 2.0))
				{
					newVector = currentVector;
				}
			}

			var vector = new Vector3d(this.BaseEntity.GetPlane(), newVector).GetNormal();

			return this.ContentsPosition + vector * searchVector.DotProduct(vector);
		}

		public override bool WorldDraw(WorldDraw wd)
		{
			wd.SubEntityTraits.SetSelectionMarker(new IntPtr(15001));

			// Draw our own stuff.
			var objSet = new DBObjectCollection();

			var centerPoint = this.CenterPoint;

			Point3dCollection vertices = null;
			// Corners for a mask are collected only outside dragging and proxy-graphics
			// regeneration; a null collection makes ExplodeBorder skip them.
			if (this.MaskBackground &&
				!wd.IsDragging &&
				(wd.RegenType != RegenType.SaveWorldDrawForProxy))
			{
				vertices = new Point3dCollection();
			}

			this.ExplodeBorder(objSet, centerPoint, ref vertices);

			if (vertices != null)
			{
				var oldFillType = wd.SubEntityTraits.FillType;
				var oldColor = wd.SubEntityTraits.TrueColor;
				// The filled rhombus in background color is drawn before the border and text so it
				// covers what lies behind them; the previous traits are restored afterwards.
				wd.SubEntityTraits.FillType = FillType.FillAlways;
				wd.SubEntityTraits.TrueColor = BackgroundHelper.GetBgColor(wd);

				wd.Geometry.Polygon(vertices);

				wd.SubEntityTraits.FillType = oldFillType;
				wd.SubEntityTraits.TrueColor = oldColor;
			}

			if (this.BaseEntity.ContentType == ContentType.MTextContent)
			{
				ExplodeText(objSet, centerPoint);
			}

			// Temporary entities are drawn and disposed at once; none are added to a database.
			foreach (Entity ent in objSet)
			{
				ent.WorldDraw(wd);
				ent.Dispose();
			}

			var endPoint = this.ContentsPosition;
			// Each leader line is drawn as a segment from ContentsPosition to its first vertex,
			// with a marker offset by its leader line index so each can be picked on its own.
			foreach (int leaderIndex in this.BaseEntity.GetLeaderIndexes())
			{
				foreach (int leaderLineIndex in this.BaseEntity.GetLeaderLineIndexes(leaderIndex))
				{
					var firstVertex = this.BaseEntity.GetFirstVertex(leaderLineIndex);

					var sampleEntity = new Line(endPoint, firstVertex);
					wd.SubEntityTraits.SetSelectionMarker(new IntPtr(5001 + leaderLineIndex));

					sampleEntity.WorldDraw(wd);
					sampleEntity.Dispose();
				}
			}

			return true;
		}

		/// <summary>
		/// Builds the same border and text as WorldDraw into entitySet, without a mask; leader
		/// lines here start at the connection point in the -X direction, not at ContentsPosition.
		/// </summary>
		public override void Explode(DBObjectCollection entitySet)
		{
			var centerPoint = this.CenterPoint;
			Point3dCollection vertices = null;
			this.ExplodeBorder(entitySet, centerPoint, ref vertices);
			if (this.BaseEntity.ContentType == ContentType.MTextContent)
			{
				ExplodeText(entitySet, centerPoint);
			}

			foreach (int leaderIndex in this.BaseEntity.GetLeaderIndexes())
			{
				foreach (int leaderLineIndex in this.BaseEntity.GetLeaderLineIndexes(leaderIndex))
				{
					var endPoint = this.BaseEntity.ConnectionPoint(new Vector3d(this.BaseEntity.GetPlane(), -Vector2d.XAxis).GetNormal());
					var firstVertex = this.BaseEntity.GetFirstVertex(leaderLineIndex);

					var line = new Line(endPoint, firstVertex);
					line.SetPropertiesFrom(this.BaseEntity);

					entitySet.Add(line);
				}
			}
		}

		/// <summary>
		/// Classifies a leader line by the vector from its last vertex to its first: the entry of
		/// directions with positive dot product and smallest angle wins, earlier entries winning
		/// ties. E.g. (1, 0.1) gives 0 and (-0.2, -1) gives 1; a negative index gives 1.
		/// </summary>
		private int GetLeaderDirection(int index)
		{
			if (index < 0)
			{
				return 1;
			}

			var startPoint = this.BaseEntity.GetFirstVertex(index);
			var endPoint = this.BaseEntity.GetLastVertex(index);

			var vector = (startPoint - endPoint).Convert2d(this.BaseEntity.GetPlane());

			var angle = Math.PI;
			var result = 0;

			for (var pass = 0; pass < 4; pass++)
			{
				if (vector.DotProduct(directions[pass]) > 0)
				{
					var curAngle = vector.GetAngleTo(directions[pass]);
					if (curAngle < angle)
					{
						angle = curAngle;
						result = pass;
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Measured on a throwaway DBText at its default position as the right X of its extents;
		/// empty text gives 0.
		/// </summary>
		private double TextWidth
		{
			get
			{
				if (string.IsNullOrEmpty(this.MainText))
				{
					return 0;
				}

				double result;
				using(var ent = new DBText())
				{
					ent.SetDatabaseDefaults();
					ent.TextString = this.MainText;
					ent.TextStyleId = this.BaseEntity.TextStyleId;
					ent.Height = this.ScaledTextHeight;
					result = ent.GeometricExtents.MaxPoint.X;
				}

				return result;
			}
		}

		/// <summary>
		/// Same measurement as TextWidth at the small height; its callers read it only when
		/// CommentText is non-empty.
		/// </summary>
		private double CommentWidth
		{
			get
			{
				double result;
				using(var ent = new DBText())
				{
					ent.SetDatabaseDefaults();
					ent.TextString = this.CommentText;
					ent.TextStyleId = this.BaseEntity.TextStyleId;
					ent.Height = this.ScaledTextHeightSmall;
					result = ent.GeometricExtents.MaxPoint.X;
				}

				return result;
			}
		}

		private void ExplodeText(DBObjectCollection entitySet, Point3d centerPoint)
		{
			var plane = this.BaseEntity.GetPlane();
			var cs = plane.GetCoordinateSystem();
			var testPlane = new Plane(cs.Origin, plane.Normal);
			// Text rotation is the angle of the plane's X axis measured on that plane.
			var angle = cs.Xaxis.AngleOnPlane(testPlane);

			if (!string.IsNullOrEmpty(this.MainText))
			{
				// The main text is centered on centerPoint with its baseline half a text height
				// below it; AdjustAlignment recomputes Position from AlignmentPoint for the
				// centered mode.
				var offset = -this.ScaledTextHeight / 2.0;
				var positionOffset = cs.Yaxis * offset;
				var text = new DBText();
				text.SetDatabaseDefaults();
				text.TextString = this.MainText;
				text.TextStyleId = this.BaseEntity.TextStyleId;
				text.Height = this.ScaledTextHeight;
				text.Normal = plane.Normal;
				text.Rotation = angle;
				text.Position = centerPoint + positionOffset;
				text.SetPropertiesFrom(this.BaseEntity);
				text.HorizontalMode = TextHorizontalMode.TextCenter;
				text.VerticalMode = TextVerticalMode.TextBase;
				text.AlignmentPoint = centerPoint + positionOffset;
				text.AdjustAlignment(HostApplicationServices.WorkingDatabase);
				entitySet.Add(text);
			}

			if (!string.IsNullOrEmpty(this.CommentText))
			{
				var halfHeight = this.RhombusHeight * 0.5;
				var horzSize = halfHeight * Math.Tan(Math.PI / 6.0);
				var scale = new Vector3d(plane, Vector2d.XAxis).Length;

				var comment = new DBText();
				comment.SetDatabaseDefaults();
				comment.TextString = this.CommentText;
				comment.TextStyleId = this.BaseEntity.TextStyleId;
				comment.Height = this.ScaledTextHeightSmall * scale;
				comment.Normal = plane.Normal;
				comment.Rotation = angle;
				// The comment starts CommentIndent right of the bottom-right corner and sits the
				// vertical offset above the bottom edge, that is above the underline.
				comment.Position = centerPoint + cs.Yaxis * (this.ScaledVerticalCommentIndent * scale - halfHeight) + cs.Xaxis * (horzSize + this.CommentIndent * scale);
				comment.SetPropertiesFrom(this.BaseEntity);
				comment.HorizontalMode = TextHorizontalMode.TextLeft;
				comment.VerticalMode = TextVerticalMode.TextBase;
				comment.AdjustAlignment(HostApplicationServices.WorkingDatabase);
				entitySet.Add(comment);
			}
		}

		/// <summary>
		/// Adds the rhombus as lines pt1→pt2→pt3→pt4→pt1, with top and bottom along X and sides at
		/// 60 degrees, and fills vertices in that order when it is non-null. For height 2 the
		/// corners are (1.732, 1), (0.577, -1), (-1.732, -1), (-0.577, 1) relative to centerPoint.
		/// </summary>
		private void ExplodeBorder(DBObjectCollection entitySet, Point3d centerPoint, ref Point3dCollection vertices)
		{
			var rhombusHeight = this.RhombusHeight;
			var horzSize = rhombusHeight * 0.5 * Math.Tan(Math.PI / 6.0);
			var vertSize = rhombusHeight * 0.5 * Math.Tan(FIRST_LEADER_ANGLE);

			var cs = this.BaseEntity.GetPlane().GetCoordinateSystem();

			var yDir = cs.Yaxis;
			var xDir = cs.Xaxis;

			var pt1 = centerPoint + yDir * rhombusHeight * 0.5 + xDir * vertSize;
			var pt2 = centerPoint + -yDir * rhombusHeight * 0.5 + xDir * horzSize;
			var pt3 = centerPoint + -yDir * rhombusHeight * 0.5 + -xDir * vertSize;
			var pt4 = centerPoint + yDir * rhombusHeight * 0.5 + -xDir * horzSize;

			var line = new Line(pt1, pt2);
			line.SetPropertiesFrom(this.BaseEntity);
			entitySet.Add(line);

			line = new Line(pt2, pt3);
			line.SetPropertiesFrom(this.BaseEntity);
			entitySet.Add(line);

			line = new Line(pt3, pt4);
			line.SetPropertiesFrom(this.BaseEntity);
			entitySet.Add(line);

			line = new Line(pt4, pt1);
			line.SetPropertiesFrom(this.BaseEntity);
			entitySet.Add(line);

			if (vertices != null)
			{
				vertices.Add(pt1);
				vertices.Add(pt2);
				vertices.Add(pt3);
				vertices.Add(pt4);
			}

			// With a comment, an underline runs from pt2 along X for the indent plus comment width
			// plus the horizontal offset.
			if (!string.IsNullOrEmpty(this.CommentText))
			{
				var plane = this.BaseEntity.GetPlane();
				var scale = new Vector3d(plane, Vector2d.XAxis).Length;

				var commentSize = (this.CommentIndent + this.CommentWidth + this.ScaledHorizontalCommentIndent);
				commentSize *= scale;
				var horizontalEndPoint = pt2 + xDir * commentSize;
				line = new Line(pt2, horizontalEndPoint);
				line.SetPropertiesFrom(this.BaseEntity);
				entitySet.Add(line);
			}
		}

		/// <summary>
		/// Rhombus edge directions indexed by GetLeaderDirection: +X, down-left at 240 degrees, -X,
		/// and up-right at 60 degrees.
		/// </summary>
		internal static readonly Vector2d[] directions = new Vector2d[]
		{
			Vector2d.XAxis,
			new Vector2d(-Math.Cos(FIRST_LEADER_ANGLE), -Math.Sin(FIRST_LEADER_ANGLE)),
			-Vector2d.XAxis,
			new Vector2d(Math.Cos(FIRST_LEADER_ANGLE), Math.Sin(FIRST_LEADER_ANGLE))
		};

		/// <summary>
		/// Returns the first vertex of the numLeader-th leader line, counting across all leaders in
		/// order; an out-of-range index gives the origin.
		/// </summary>
		private Point3d GetLeaderVertex(int numLeader)
		{
			var index = 0;
			foreach (int leaderIndex in this.BaseEntity.GetLeaderIndexes())
			{
				foreach (int leaderLineIndex in this.BaseEntity.GetLeaderLineIndexes(leaderIndex))
				{
					var firstVertex = this.BaseEntity.GetFirstVertex(leaderLineIndex);
					if (index == numLeader)
					{
						return firstVertex;
					}
					index++;
				}
			}

			return new Point3d(0, 0, 0);
		}

		/// <summary>
		/// Uses the same flattened order as GetLeaderVertex; an out-of-range index changes nothing.
		/// </summary>
		private void SetLeaderVertex(int numLeader, Point3d p)
		{
			var index = 0;
			foreach (int leaderIndex in this.BaseEntity.GetLeaderIndexes())
			{
				foreach (int leaderLineIndex in this.BaseEntity.GetLeaderLineIndexes(leaderIndex))
				{
					if (index == numLeader)
					{
						this.BaseEntity.SetFirstVertex(leaderLineIndex, p);
						return;
					}

					index++;
				}
			}
		}

		/// <summary>
		/// Total leader lines across all leaders, which is the count of per-line grips.
		/// </summary>
		private int GetNumLeaders()
		{
			var result = 0;
			foreach (int leaderIndex in this.BaseEntity.GetLeaderIndexes())
			{
				result += this.BaseEntity.GetLeaderLineIndexes(leaderIndex).Count;
			}

			return result;
		}

		#endregion

		#endregion
	}
}
