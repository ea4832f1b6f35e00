/*
 * Represents an axis-marker leader: a line from FirstPoint to SecondPoint, then one to three
 * circles with text near MarkerPoint. The text for all markers lives in the base MText as nine
 * line-break-separated fields (prefix, name, suffix per marker), read by GetParts and rewritten by
 * JoinParts in every text setter. Name, prefix and suffix setters also push values into static
 * state on SibCommands.SeparateAxisJig, and NumberOfMarkers uses that state to seed newly added
 * markers. WorldDraw and Explode build the same geometry: an axis line split into a
 * leader-linetype part and a continuous part, plus markers from ExplodeMarkers and DrawMarker.
 * Grip moves and drawing both place the marker through GetCorrectedMarkerPoint, which fixes its
 * distance along the axis.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.EditorInput;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows.Forms;


using Telrarex;
using Telrarex.GripPoints;
using Telrarex.Commands;
using Telrarex.Properties;

namespace Telrarex.Entities
{
   public class SeparateAxis : TextualLeader, ISeparateAxis
   {
      #region Constructors
      public SeparateAxis(Entity acadEnt)
         : base(acadEnt)
      {

      }

      public SeparateAxis(Entity acadEnt, Overrule overrule)
         : base(acadEnt, overrule)
      {

      }
      #endregion
      #region BaseEntity implementation

      public override string EntityName
      {
         get { return Resources.SeparateAxis; }
      }

      #endregion

      /// <summary>
      /// Each text setter cuts its value to this many characters before storing it, so "ABCDEF" is
      /// stored as "ABCD".
      /// </summary>
      private const int maxChars = 4;

      #region Methods

      /// <summary>
      /// Returns the nine text fields in the order prefix1, name1, suffix1, prefix2, name2,
      /// suffix2, prefix3, name3, suffix3, which is why the properties below use indexes 0 to 8.
      /// </summary>
      private string[] GetParts()
      {
         string str;
		 
		 // The MText is disposed as soon as its Contents have been read.
		 using (MText m = BaseEntity.MText)
		 {
				str = m.Contents;
		 }
         string[] parts = str.Split(new string[] {MText.LineBreak}, StringSplitOptions.None);

         // Missing trailing fields stay empty, so contents "A" + LineBreak + "1" give "A", "1" and
         // seven empty strings.
         string[] retVal = new string[9];
            for (int i = 0; i < 9; i++)
               retVal[i] = String.Empty;
         parts.CopyTo(retVal, 0);

         return retVal;
      }

      /// <summary>
      /// Inverse of the split in GetParts: puts MText.LineBreak between items with none at the end,
      /// so ["A","1","B"] becomes "A", break, "1", break, "B". Because GetParts always returns nine
      /// items, every setter writes back all nine fields.
      /// </summary>
      private string JoinParts(string[] strs)
      {
         if (strs.Length == 0)
            return String.Empty;
         else if (strs.Length == 1)
            return strs[0];

         string retStr = String.Empty;
         for (int i = 0; i < strs.Length - 1; i++)
            retStr += strs[i] + MText.LineBreak;
         retStr += strs[strs.Length - 1];

         return retStr;
      }

      public string AxisPrefix1
      {
         get { return GetParts()[0]; }
         // Truncates, rewrites only field 0 in the MText, assigns the edited MText back to the
         // entity, then stores the value as the jig's AxisPrefix.
         set
         {
            string val = value;
            if (val.Length > maxChars) 
               val = val.Substring(0, maxChars);

            
			
			using (MText m = BaseEntity.MText)
			{
				// The fields are read again through GetParts; only the edited contents are written
				// to m before it is assigned back.
				string[] parts = GetParts();
				parts[0] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            Telrarex.Commands.SibCommands.SeparateAxisJig.AxisPrefix = val;
         }
      }

      public string AxisPrefix2
      {
         get { return GetParts()[3]; }
         // Same sequence as AxisPrefix1, on field 3.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				string[] parts = GetParts();
				parts[3] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            Telrarex.Commands.SibCommands.SeparateAxisJig.AxisPrefix = val;
         }
      }

      public string AxisPrefix3
      {
         get { return GetParts()[6]; }
         // Same sequence as AxisPrefix1, on field 6.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				string[] parts = GetParts();
				parts[6] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            Telrarex.Commands.SibCommands.SeparateAxisJig.AxisPrefix = val;
         }
      }

      public string AxisSuffix1
      {
         get { return GetParts()[2]; }
         // Same sequence as AxisPrefix1 on field 2, but the value goes to the jig's AxisSuffix.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				string[] parts = GetParts();
				parts[2] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            Telrarex.Commands.SibCommands.SeparateAxisJig.AxisSuffix = val;
         }
      }

      public string AxisSuffix2
      {
         get { return GetParts()[5]; }
         // Same sequence as AxisSuffix1, on field 5.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				string[] parts = GetParts();
				parts[5] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            Telrarex.Commands.SibCommands.SeparateAxisJig.AxisSuffix = val;
         }
      }

      public string AxisSuffix3
      {
         get { return GetParts()[8]; }
         // Same sequence as AxisSuffix1, on field 8.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				string[] parts = GetParts();
				parts[8] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            Telrarex.Commands.SibCommands.SeparateAxisJig.AxisSuffix = val;
         }
      }

      public string AxisName1
      {
         get { return GetParts()[1]; }
         // Unlike prefixes and suffixes, a name is checked by the jig after truncation; a rejected
         // name throws InvalidInput before the MText is changed.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				if (!SibCommands.SeparateAxisJig.IsStringAcceptable(val))
				   throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);

				string[] parts = GetParts();
				parts[1] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            // Outside a grid, the new name is stored as the jig's AxisNextValue; NumberOfMarkers
            // relies on this when it seeds further markers.
            if (!IsInGrid)
            {
               SibCommands.SeparateAxisJig.AxisNextValue = val;
               string nval = SibCommands.SeparateAxisJig.AxisNextValue;
            }
         }
      }

      public string AxisName2
      {
         get { return GetParts()[4]; }
         // Same sequence as AxisName1, on field 4.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				if (!SibCommands.SeparateAxisJig.IsStringAcceptable(val))
				   throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);

				string[] parts = GetParts();
				parts[4] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            if (!IsInGrid)
            {
               SibCommands.SeparateAxisJig.AxisNextValue = val;
               string nval = SibCommands.SeparateAxisJig.AxisNextValue;
            }
         }
      }

      public string AxisName3
      {
         get { return GetParts()[7]; }
         // Same sequence as AxisName1, on field 7.
         set
         {
            string val = value;
            if (val.Length > maxChars)
               val = val.Substring(0, maxChars);

			using (MText m = BaseEntity.MText)
			{				
				if (!SibCommands.SeparateAxisJig.IsStringAcceptable(val))
				   throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);

				string[] parts = GetParts();
				parts[7] = val;
				m.Contents = JoinParts(parts);
				BaseEntity.MText = m;
			}
            
            if (!IsInGrid)
            {
               SibCommands.SeparateAxisJig.AxisNextValue = val;
               string nval = SibCommands.SeparateAxisJig.AxisNextValue;
            }
         }
      }

      #endregion

      #region Properties

      /// <summary>
      /// Marker count; only 1 to 3 are accepted by the setter.
      /// </summary>
      private int _numOfMarkers;

      [XProperty((short)DxfCode.ExtendedDataInteger32, 1)]
      public int NumberOfMarkers
      {
         get
         {
            OnProperty();
            return _numOfMarkers;
         }
         // Adding markers copies the prefix and suffix of the previous marker and takes the name
         // from the jig after the previous name is stored in AxisNextValue. Going down or keeping
         // the same count changes only the count, and the text fields stay in the MText. The old
         // count is compared before it is overwritten at the end.
         set
         {
            OnProperty();
            // Checked before any text changes, so 0 or 4 leaves the entity untouched.
            if (value < 1 || value > 3)
               throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);

            if (_numOfMarkers == 1 && value == 2)
            {
               SibCommands.SeparateAxisJig.AxisNextValue = AxisName1;
               string nval = SibCommands.SeparateAxisJig.AxisNextValue;
               AxisName2 = SibCommands.SeparateAxisJig.AxisNextValue;
               AxisPrefix2 = AxisPrefix1;
               AxisSuffix2 = AxisSuffix1;
            }

            // From 1 to 3: name2 is read from the jig seeded with name1. When IsInGrid is false,
            // AxisName2's setter then stores name2 in AxisNextValue, so name3 is read after that
            // value.
            if (_numOfMarkers == 1 && value == 3)
            {
               SibCommands.SeparateAxisJig.AxisNextValue = AxisName1;
               string nval = SibCommands.SeparateAxisJig.AxisNextValue;
               AxisName2 = SibCommands.SeparateAxisJig.AxisNextValue;
               AxisPrefix2 = AxisPrefix1;
               AxisSuffix2 = AxisSuffix1;

               AxisName3 = SibCommands.SeparateAxisJig.AxisNextValue;
               AxisPrefix3 = AxisPrefix1;
               AxisSuffix3 = AxisSuffix1;
            }

            if (_numOfMarkers == 2 && value == 3)
            {
               SibCommands.SeparateAxisJig.AxisNextValue = AxisName2;
               string nval = SibCommands.SeparateAxisJig.AxisNextValue;
               AxisName3 = SibCommands.SeparateAxisJig.AxisNextValue;
               AxisPrefix3 = AxisPrefix2;
               AxisSuffix3 = AxisSuffix2;
            }

            // Stored last. If a name setter above throws, the count keeps its old value.
            _numOfMarkers = value;
         }
      }

      private bool _hideMarker = false;

      /// <summary>
      /// When true, WorldDraw and Explode draw no markers and GetGripPoints offers no marker grip.
      /// </summary>
      [XProperty((short)DxfCode.ExtendedDataInteger32, false)]
      public bool HideMarker
      {
         get
         {
            OnProperty();
            return _hideMarker;
         }
         set
         {
            OnProperty();
            _hideMarker = value;
         }
      }

      /// <summary>
      /// Maps directly to the base class's FirstConnectionPoint.
      /// </summary>
      public Point3d FirstPoint
      {
         get
         {
            return FirstConnectionPoint;
         }
         set
         {
            FirstConnectionPoint = value;
         }
      }

      /// <summary>
      /// Vertex 1 of the first leader line; this relies on that line having at least two vertices.
      /// </summary>
      public Point3d SecondPoint
      {
         get
         {
            int index = GetFirstLeaderLineIndex();

            return BaseEntity.GetVertex(index, 1);
         }
         set
         {
            int index = GetFirstLeaderLineIndex();

			BaseEntity.SetVertex(index, 1, value);
         }
      }

      /// <summary>
      /// Vertex 2 of the first leader line, the stored marker position before
      /// GetCorrectedMarkerPoint adjusts it.
      /// </summary>
      public Point3d MarkerPoint
      {
         get
         {
            int index = GetFirstLeaderLineIndex();

            return BaseEntity.GetVertex(index, 2);
         }
         set
         {
            int index = GetFirstLeaderLineIndex();
            BaseEntity.SetVertex(index, 2, value);
         }
      }

      private double _continuousSegment = 0;

      /// <summary>
      /// Length at the SecondPoint end of the axis drawn in the entity's own linetype. For example,
      /// with an axis of length 10 and a value of 3, the first 7 units use the leader linetype and
      /// the last 3 are continuous. A value longer than the axis puts the whole line in the leader
      /// linetype.
      /// </summary>
      [XProperty((short)DxfCode.ExtendedDataReal, 0.0)]
      public double ContinuousSegment
      {
         get
         {
            OnProperty();
            return _continuousSegment;
         }
         set
         {
            OnProperty();
            _continuousSegment = value;
         }
      }

      private bool _isInGrid = false;

      /// <summary>
      /// When true, name edits do not update the jig's AxisNextValue.
      /// </summary>
      [XProperty((short)DxfCode.ExtendedDataInteger32, false)]
      public bool IsInGrid
      {
         get
         {
            OnProperty();
            return _isInGrid;
         }
         set
         {
            OnProperty();
            _isInGrid = value;
         }
      }

      #endregion

      #region Overrides

      public override Guid GetClassID()
      {
         return new Guid("AE6D8163-5A9A-4cda-B1B9-81478F7EC6B8");
      }

      /// <summary>
      /// The 2D matrix is built from the upper-left 3x3 block of the transform. A negative
      /// determinant means a mirror, for example diag(-1,1,1) gives -1. ContentsRotation is then
      /// negated, so 30 degrees becomes -30, and SaveXProp stores the result.
      /// </summary>
      public override void TransformBy(Matrix3d transform)
      {
         base.TransformBy (transform);

         //handling of mirrored dimensions
         Matrix2d m = new Matrix2d(new double[] {
           transform[0, 0], transform[0, 1], transform[0, 2],
           transform[1, 0], transform[1, 1], transform[1, 2],
           transform[2, 0], transform[2, 1], transform[2, 2]});

         bool reflection = (m.GetDeterminant() < 0);
         if (reflection)
         {
            ContentsRotation = -ContentsRotation;
         }
         SaveXProp();
      }

      /// <summary>
      /// After base validation passes, the dogleg length is forced to zero so the leader ends at
      /// its vertices.
      /// </summary>
      public override bool Validate()
      {
         if (!base.Validate())
            return false;

         BaseEntity.DoglegLength = 0.0;

         return true;
      }

      /// <summary>
      /// Grip ids are matched in MoveGripPointsAt: 0 moves FirstPoint, 1 moves SecondPoint, 2 is
      /// the corrected marker centre (added only when the marker is shown), and 3 is the axis
      /// midpoint, which moves everything.
      /// </summary>
      public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
      {
         TelrarexGripData sgd = new TelrarexGripData();
         sgd.GripPoint = this.FirstPoint;
         sgd.Id = 0;
         grips.Add(sgd);

         sgd = new TelrarexGripData();
         sgd.GripPoint = this.SecondPoint;
         sgd.Id = 1;
         grips.Add(sgd);

         sgd = new TelrarexGripData();
         sgd.GripPoint = this.GetCorrectedMarkerPoint(1.0);
         sgd.Id = 2;
         if (!this.HideMarker)
            grips.Add(sgd);

         sgd = new TelrarexGripData();
         sgd.GripPoint = FirstPoint + FirstPoint.GetVectorTo(SecondPoint) / 2;
         sgd.Id = 3;
         grips.Add(sgd);
      }

      public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
      {
         ISeparateAxisStyle style = this.Style as ISeparateAxisStyle;

         Plane plane = BaseEntity.GetPlane();

         // The marker's offset from SecondPoint is split into a component along the axis (normal)
         // and one across it (norm) before anything moves.
         Vector3d normal = (FirstPoint.GetVectorTo(SecondPoint)).GetNormal();
         Vector3d norm = normal.RotateBy(Math.PI / 2, plane.Normal);

         double normalComp = (SecondPoint.GetVectorTo(MarkerPoint)).DotProduct(normal);
         double normComp = (SecondPoint.GetVectorTo(MarkerPoint)).DotProduct(norm);

         foreach (TelrarexGripData gpd in grips)
         {
            if (gpd.Id == 0)
            {
               FirstPoint = FirstPoint + offset;
               normal = (FirstPoint.GetVectorTo(SecondPoint)).GetNormal();
               norm = normal.RotateBy(Math.PI / 2, plane.Normal);
               // Rebuilding the marker from the saved components in the new frame keeps it in the
               // same position relative to the axis. If the axis turns 90 degrees, a marker 5
               // units beyond SecondPoint stays 5 units beyond it along the new direction.
               MarkerPoint = SecondPoint + normal * normalComp + norm * normComp;
            } 
            else if (gpd.Id == 1)
            {
               SecondPoint = SecondPoint + offset;

               normal = (FirstPoint.GetVectorTo(SecondPoint)).GetNormal();
               norm = normal.RotateBy(Math.PI / 2, plane.Normal);
               MarkerPoint = SecondPoint + normal * normalComp + norm * normComp; 
            }
            else if (gpd.Id == 2)
            {
               Point3d newMarkerPoint = MarkerPoint + offset;

               // Skipped when the dragged marker lands exactly on SecondPoint, where the direction
               // vector has no length.
               if (newMarkerPoint != SecondPoint)
               {
                  Vector3d vec = SecondPoint.GetVectorTo(newMarkerPoint).GetNormal();

                  normalComp = vec.DotProduct(normal);
                  double markerOffset = SecondPoint.GetVectorTo(newMarkerPoint).Length * normalComp;
                  // Only the across-axis part of the drag is kept; the along-axis distance is
                  // reset to MarkerOffset plus scaled MarkerRadius. With offset 2, radius 1 and
                  // scale 1, a drag to 8 along and 4 across ends at 3 along and 4 across.
                  double excessOffset = markerOffset - style.MarkerOffset - style.MarkerRadius * OverallScale;

                  newMarkerPoint = MarkerPoint + offset - excessOffset * normal;
                  MarkerPoint = newMarkerPoint;
               }
            }
            else if (gpd.Id == 3)
            {
               FirstPoint = FirstPoint + offset;
               SecondPoint = SecondPoint + offset;
               MarkerPoint = MarkerPoint + offset;
            }
         }

         // After all grips are processed, the marker is corrected again and the properties are
         // saved.
         MarkerPoint = GetCorrectedMarkerPoint(1.0);
         SaveXProp();
      }

      public override void GetObjectSnapPoints(ObjectSnapModes snapMode, IntPtr gsSelectionMark, Point3d pickPoint, Point3d lastPoint, Matrix3d viewTransform, Point3dCollection snapPoints, IntegerCollection geometryIds)
      {
         base.GetObjectSnapPoints(snapMode, gsSelectionMark, pickPoint, lastPoint, viewTransform, snapPoints, geometryIds);
         // Adds SecondPoint as an endpoint snap on top of whatever the base class supplies.
         if (snapMode == ObjectSnapModes.ModeEnd)
            snapPoints.Add(SecondPoint);
      }

      #endregion

      //Returns origin of Marker circle
      #region Auxiliaries

      private Point3d GetCorrectedMarkerPoint(double scale)
      {
         // Keeps the marker's across-axis offset but moves it along the axis so its along-axis
         // distance from SecondPoint equals (MarkerOffset + MarkerRadius) * OverallScale * scale.
         // For example, with offset 2, radius 1, both scales 1 and the marker 10 units along, the
         // excess is 7 and the marker moves back to 3.
         ISeparateAxisStyle style = Style as ISeparateAxisStyle;

         Vector3d direction = FirstPoint.GetVectorTo(SecondPoint).GetNormal();
         Vector3d normal = SecondPoint.GetVectorTo(MarkerPoint).GetNormal();

         double normalComp = normal.DotProduct(direction);
         double markerOffset = (SecondPoint.GetVectorTo(MarkerPoint).Length * normalComp);
         double excessOffset = markerOffset - style.MarkerOffset * OverallScale * scale - style.MarkerRadius * OverallScale * scale;

         return MarkerPoint - excessOffset * direction;
      }

      /// <summary>
      /// Adds one circle of the given radius in the entity's plane and, if the text is not empty, a
      /// DBText centred in it; both take the entity's properties.
      /// </summary>
      private void DrawMarker(DBObjectCollection entitySet, Point3d position, double circleRadius, string text)
      {
         Plane plane = BaseEntity.GetPlane();

         Vector3d normal = plane.Normal;
         Circle marker = new Circle(position, normal, circleRadius);
         marker.SetPropertiesFrom(BaseEntity);
         entitySet.Add(marker);

         if (!String.IsNullOrEmpty(text))
         {
            double th = this.TextHeight * OverallScale;
            DBText txt = new DBText();
            txt.TextString = text;
            txt.TextStyleId = this.BaseEntity.TextStyleId;
            txt.Height = th;

            CoordinateSystem3d cs = plane.GetCoordinateSystem();
            Plane plane2 = new Plane(cs.Origin, plane.Normal);
            // The text angle is the plane's X axis measured in a plane with the same origin and
            // normal, plus ContentsRotation.
            double angle = cs.Xaxis.AngleOnPlane(plane2) + this.ContentsRotation;

            Extents3d ext = txt.GeometricExtents;
            // The width is measured before the text is positioned, so only its size matters here.
            double txtWidth = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);

            txt.Normal = normal;
            // Text wider than the circle's diameter is fitted between two points one radius either
            // side of the centre, half a text height down, then rotated about the centre. With
            // radius 1, text 2.5 wide is squeezed to width 2; narrower text is just centred and
            // rotated.
            if (txtWidth > circleRadius * 2)
            {
               CoordinateSystem3d ucs = plane2.GetCoordinateSystem();

               txt.HorizontalMode = TextHorizontalMode.TextFit;
               txt.Position = position - ucs.Xaxis * circleRadius - th / 2 * ucs.Yaxis;
               txt.AlignmentPoint = position + ucs.Xaxis * circleRadius - th / 2 * ucs.Yaxis;
               txt.Position = txt.Position.RotateBy(angle, normal, position);
               txt.AlignmentPoint = txt.AlignmentPoint.RotateBy(angle, normal, position);
            }
            else
            {
               txt.HorizontalMode = TextHorizontalMode.TextCenter;
               txt.AlignmentPoint = position;
               txt.Rotation = angle;
            }

            txt.VerticalMode = TextVerticalMode.TextVerticalMid;
            // Computes the final position from the alignment settings just set.
            txt.AdjustAlignment(HostApplicationServices.WorkingDatabase);
            txt.SetPropertiesFrom(this.BaseEntity);

            entitySet.Add(txt);
         }
      }

      private void ExplodeMarkers(DBObjectCollection entitySet, Point3d markerPoint)
      {
         ISeparateAxisStyle style = Style as ISeparateAxisStyle;

         Plane plane = BaseEntity.GetPlane();
         // Length of the plane's X unit vector in 3D, used as an extra scale factor on the marker
         // radius.
         double scale = new Vector3d(plane, Vector2d.XAxis).Length;

         Vector3d normal = SecondPoint.GetVectorTo(markerPoint);
         normal /= normal.Length;
         // The connecting line stops one radius short of the marker centre, so it ends on the
         // circle edge instead of crossing it.
         Line line = new Line(SecondPoint, markerPoint - normal * style.MarkerRadius * OverallScale * scale);
         line.SetPropertiesFrom(BaseEntity);
         entitySet.Add(line);

         Vector3d direction = FirstPoint.GetVectorTo(SecondPoint).GetNormal();
         // Markers are chained along the axis direction at 0, 2r and 4r from the first centre, so
         // adjacent circles touch. Each shows prefix + name + suffix, for example "A" + "12" + ""
         // gives "A12".
         DrawMarker(entitySet, markerPoint, style.MarkerRadius * OverallScale * scale, AxisPrefix1 + AxisName1 + AxisSuffix1);

         if (NumberOfMarkers >= 2)
            DrawMarker(entitySet, markerPoint + direction * style.MarkerRadius * OverallScale * scale * 2, style.MarkerRadius * OverallScale * scale, AxisPrefix2 + AxisName2 + AxisSuffix2);

         if (NumberOfMarkers == 3)
            DrawMarker(entitySet, markerPoint + direction * style.MarkerRadius * OverallScale * scale * 4, style.MarkerRadius * OverallScale * scale, AxisPrefix3 + AxisName3 + AxisSuffix3);
      }

      /// <summary>
      /// Draws transient entities directly. The temporary Lines are disposed right after drawing,
      /// and the marker entities are built into a collection, drawn and disposed one by one.
      /// </summary>
      public override bool WorldDraw(WorldDraw wd)
      {
         Plane plane = BaseEntity.GetPlane();
         double scale = new Vector3d(plane, Vector2d.XAxis).Length;

         Point3d markerPoint = GetCorrectedMarkerPoint(scale);

         Vector3d normal = (FirstPoint.GetVectorTo(SecondPoint)).GetNormal();
         ObjectId lineTypeId = wd.SubEntityTraits.LineType;
         // p splits the axis into a leader-linetype part and a continuous part; see
         // ContinuousSegment.
         Point3d p = SecondPoint - normal * ContinuousSegment;
         if (ContinuousSegment > FirstPoint.GetVectorTo(SecondPoint).Length)
            p = SecondPoint;

         Line line = new Line(FirstPoint, p);
         // The linetype trait is switched for the first part and restored at 679, so the
         // continuous part and markers use the original linetype.
         wd.SubEntityTraits.LineType = this.BaseEntity.LeaderLineTypeId;
         line.SetPropertiesFrom(BaseEntity);
         line.LinetypeId = BaseEntity.LeaderLineTypeId;
         line.WorldDraw(wd);
         line.Dispose();

         wd.SubEntityTraits.LineType = lineTypeId;

         Line line2 = new Line(p, SecondPoint);
         line2.SetPropertiesFrom(BaseEntity);
         line2.WorldDraw(wd);
         line2.Dispose();

         if (!HideMarker)
         {
            using (DBObjectCollection entitySet = new DBObjectCollection())
            {
               ExplodeMarkers(entitySet, markerPoint);

               foreach (Drawable draw in entitySet)
               {
                  draw.WorldDraw(wd);
                  draw.Dispose();
               }
            }
         }
         return true;
      }

      /// <summary>
      /// Produces the same geometry as WorldDraw as persistent entities added to entitySet without
      /// disposing them.
      /// </summary>
      public override void Explode(DBObjectCollection entitySet)
      {
         Plane plane = BaseEntity.GetPlane();
         double scale = new Vector3d(plane, Vector2d.XAxis).Length;

         Point3d markerPoint = GetCorrectedMarkerPoint(scale);

         Vector3d normal = (FirstPoint.GetVectorTo(SecondPoint)).GetNormal();
         Point3d p = SecondPoint - normal * ContinuousSegment;
         if (ContinuousSegment > FirstPoint.GetVectorTo(SecondPoint).Length)
            p = SecondPoint;

         Line line = new Line(FirstPoint, p);
         line.SetPropertiesFrom(BaseEntity);
         line.LinetypeId = BaseEntity.LeaderLineTypeId;
         entitySet.Add(line);

         // The continuous part is added only when its length is positive, so no zero-length line
         // is produced.
         if (ContinuousSegment > 0)
         {

            Line line2 = new Line(p, SecondPoint);
            line2.SetPropertiesFrom(BaseEntity);
            entitySet.Add(line2);
         }

         if (!HideMarker)
            ExplodeMarkers(entitySet, markerPoint);
      }

      #endregion
   }
}
