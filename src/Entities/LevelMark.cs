/*
 * Draws and edits an elevation mark built on an underlying multileader. The leader geometry
 * supplies the insertion point, the leg foot (leader point) and the leg end (text position). The
 * base point, arrow size, measurement scale and plus-sign flag are kept as xdata properties. The
 * elevation is measured from the base point to the insertion point along the plane's Y axis. The
 * MText holds an override paragraph and an optional comment paragraph. Explode turns all this into
 * lines, a polyline arrow and texts, and WorldDraw draws that same set.
 */
using System;
using System.Globalization;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using Telrarex.Styles;
using Telrarex.GripPoints;
using Telrarex.Properties;

namespace Telrarex.Entities
{
    public class LevelMark : TextualLeader, ILevelMark, IMoniker
    {
        private bool _showPlusSign = false;
        private double _arrowSize;
        private Point3d _basePoint;
        private double _measurementScale;

        public LevelMark(Entity acadEnt)
            : base(acadEnt) { }
        public LevelMark(Entity acadEnt, Overrule overrule)
            : base(acadEnt, overrule) { }

        #region PROPERTIES
        public override string EntityName
        {
            get { return Resources.LevelMark; }
        }

        #region dynamic properties
        /// <summary>
        /// Signed projection of the base-point-to-insertion vector onto the plane's unit Y axis,
        /// times MeasurementScale. Example: base (0,0,0), insertion (4,2.5,0), Y axis (0,1,0) and
        /// scale 1 give 2.5; scale 1000 gives 2500.
        /// </summary>
        public double Value
        {
            get
            {
                CoordinateSystem3d cs = BaseEntity.GetPlane().GetCoordinateSystem();
                Vector3d lV = cs.Yaxis.GetNormal();
                return BasePoint.GetVectorTo(InsertionPoint).DotProduct(lV) * MeasurementScale;
            }
        }
        /// <summary>
        /// Formats Value with three decimals, using a culture picked from the style's decimal
        /// separator (null when the style is not a LevelMarkStyle). The plus sign is added only for
        /// strictly positive values with ShowPlusSign on, so 2.5 shows as +2.500 and 0 as 0.000.
        /// </summary>
        public string DisplayValue
        {
            get
            {
                double lValue = Value;
                string lSign = string.Empty;

                if (lValue > 0D && ShowPlusSign)
                    lSign = "+";

                string lDecSep = null;
                if (Style is LevelMarkStyle)
                    lDecSep = (Style as LevelMarkStyle).DecimalSeparator;

                CultureInfo lCulture = MLeaderWrapper.GetCultureInfo(lDecSep);
                return lSign + string.Format(lCulture, "{0:0.000}", lValue);
            }
        }
        private string GetMTextContents()
        {
            using (MText lText = BaseEntity.MText)
                return lText.Contents;
        }
        /// <summary>
        /// The MText contents are split on the paragraph break \P: the first paragraph is the
        /// override text and the second is the comment.
        /// </summary>
        public string OverrideText
        {
            get
            {
                string[] lStringList = GetMTextContents().Split(new string[] { "\\P" }, StringSplitOptions.None);
                return lStringList[0];
            }
            set
            {
                string[] lStringList = GetMTextContents().Split(new string[] { "\\P" }, StringSplitOptions.None);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Backslashes are doubled so they stay literal in MText. Only the first two
                // paragraphs are kept, so contents A\Pnote\Pmore set to B become B\Pnote.
                lStringList[0] = value.Replace(@"\", @"\\");
                sb.Append(lStringList[0]);
                if (lStringList.Length > 1)
                {
                    sb.Append(@"\P");
                    sb.Append(lStringList[1]);
                }

                using (MText lText = BaseEntity.MText)
                {
                    lText.Contents = sb.ToString();
                    BaseEntity.MText = lText;
                }
            }
        }
        public string CommentText
        {
            get
            {
                string[] lStringList = GetMTextContents().Split(new string[] { "\\P" }, StringSplitOptions.None);
                if (lStringList.Length > 1)
                    return lStringList[1];
                return "";
            }
            set
            {
                string[] lStringList = GetMTextContents().Split(new string[] { "\\P" }, StringSplitOptions.None);

                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                // With no comment paragraph yet, a second slot is added so the comment has
                // somewhere to go.
                if (lStringList.Length <= 1)
                {
                    lStringList = new string[] { lStringList[0], "" };
                }

                lStringList[1] = value.Replace(@"\", @"\\");
                sb.Append(lStringList[0]);

                // An empty comment also drops the \P break, leaving only the override paragraph.
                if (value != "")
                {
                    sb.Append(@"\P");
                    sb.Append(lStringList[1]);
                }

                using (MText lText = BaseEntity.MText)
                {
                    lText.Contents = sb.ToString();
                    BaseEntity.MText = lText;
                }
            }
        }
        public Point3d InsertionPoint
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
        /// Leg height in plane 2D coordinates from the leader point to the text position, divided
        /// by OverallScale so it does not depend on annotation scale. It is negative when the text
        /// lies below the leader point.
        /// </summary>
        public double SymbolHeight
        {
            get
            {
                Plane lPlane = BaseEntity.GetPlane();
                Point2d lTextPosition = TextPosition.Convert2d(lPlane);
                Point2d lInsertionPoint = LeaderPoint.Convert2d(lPlane);

                //height is in absolute values
                return (lTextPosition.Y - lInsertionPoint.Y) / OverallScale;
            }
            set
            {
                ILevelMarkStyle lStyle = Style as ILevelMarkStyle;
                double lMinLegElevation = 0D;
                if (lStyle != null)
                    lMinLegElevation = lStyle.MinLegElevation;

                // Magnitudes below the style's MinLegElevation are ignored without error. Example:
                // with MinLegElevation 2 and OverallScale 10, setting 3 puts the text position 30
                // units along the plane's Y axis from the leader point, while setting 1 changes
                // nothing.
                if (Math.Abs(value) >= lMinLegElevation)
                {
                    CoordinateSystem3d cs = BaseEntity.GetPlane().GetCoordinateSystem();
                    Vector3d lVectorY = cs.Yaxis;
                    TextPosition = LeaderPoint + lVectorY * value * OverallScale;
                }
            }
        }
        public override Style Style
        {
            get
            {
                return base.Style;
            }
            set
            {
                base.Style = value;
                ILevelMarkStyle lStyle = value as ILevelMarkStyle;
                // Re-applies the new style's minimum leg and keeps the current sign. At height 0
                // the sign is 0, so 0 is requested and the setter rejects it unless the minimum is
                // 0.
                if (Math.Abs(SymbolHeight) < lStyle.MinLegElevation)
                {
                    SymbolHeight = Math.Abs(lStyle.MinLegElevation) * Math.Sign(SymbolHeight);
                }
            }
        }
        /// <summary>
        /// Read from the sign of SymbolHeight, with zero counting as Up; setting it flips the leg
        /// and keeps its length.
        /// </summary>
        public LevelMarkMarkerDir MarkerDir
        {
            get
            {
                if (SymbolHeight < 0)
                    return LevelMarkMarkerDir.Down;
                return LevelMarkMarkerDir.Up;

            }
            set
            {
                if (value == LevelMarkMarkerDir.Up)
                {
                    SymbolHeight = Math.Abs(SymbolHeight);
                    return;
                }

                SymbolHeight = -Math.Abs(SymbolHeight);
            }
        }
        /// <summary>
        /// Vertex 1 of the first leader line is the leg foot, and vertex 2 (TextPosition) is the
        /// leg end where the shelf and text begin.
        /// </summary>
        public Point3d LeaderPoint
        {
            get
            {
                int lIndex = GetFirstLeaderLineIndex();
                return BaseEntity.GetVertex(lIndex, 1);

            }
            set
            {
                int lIndex = GetFirstLeaderLineIndex();
                BaseEntity.SetVertex(lIndex, 1, value);

            }
        }
        public Point3d TextPosition
        {
            get
            {
                int lIndex = GetFirstLeaderLineIndex();
                return BaseEntity.GetVertex(lIndex, 2);
            }
            set
            {
                int lIndex = GetFirstLeaderLineIndex();
                BaseEntity.SetVertex(lIndex, 2, value);
            }
        }
        #endregion

        #region xData properties
        /// <summary>
        /// Stored as xdata under group code 1071 (32-bit integer) with default false; every
        /// accessor calls OnProperty before touching the field.
        /// </summary>
        [XProperty((short)1071, false)]

        public bool ShowPlusSign
        {
            get { OnProperty(); return _showPlusSign; }
            set { OnProperty(); _showPlusSign = value; }
        }
        [XProperty((short)1040, 3.0)]

        public double ArrowSize
        {
            get { OnProperty(); return _arrowSize; }
            set
            {
                OnProperty();

                // Zero, negative and sub-epsilon sizes are rejected with InvalidInput; Explode
                // scales the arrow arms by this value.
                if (value <= double.Epsilon)
                    throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);

                _arrowSize = value;
            }
        }

        /// <summary>
        /// Xdata point (group code 1010) with no default that Value is measured from. It is not
        /// part of the leader geometry, so TransformBy and the grip code move it themselves.
        /// </summary>
        [XProperty((short)1010)]

        public Point3d BasePoint
        {
            get { OnProperty(); return _basePoint; }
            set { OnProperty(); _basePoint = value; }
        }
        [XProperty((short)1040, 1.0)]

        public double MeasurementScale
        {
            get { OnProperty(); return _measurementScale; }
            set { OnProperty(); _measurementScale = value; }
        }
        #endregion
        #endregion
        #region METHODS
        public override Guid GetClassID()
        {
            return new Guid(@"0A4C3C0C-D766-49c3-AA96-5367C1F81F4E");
        }
        public override bool Validate()
        {
            if (!base.Validate()) return false;
            BaseEntity.DoglegLength = 0D;
            return true;
        }
        /// <summary>
        /// Grip ids 0 to 3 stand for the insertion, leader, text and base points. MoveGripPointsAt
        /// switches on the same ids, so both methods must change together.
        /// </summary>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            TelrarexGripData lGrip = new TelrarexGripData();
            lGrip.GripPoint = InsertionPoint; lGrip.Id = 0;
            grips.Add(lGrip);

            lGrip = new TelrarexGripData();
            lGrip.GripPoint = LeaderPoint; lGrip.Id = 1;
            grips.Add(lGrip);

            lGrip = new TelrarexGripData();
            lGrip.GripPoint = TextPosition; lGrip.Id = 2;
            grips.Add(lGrip);

            lGrip = new TelrarexGripData();
            lGrip.GripPoint = BasePoint; lGrip.Id = 3;
            grips.Add(lGrip);
        }
        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            ILevelMarkStyle lStyle = Style as ILevelMarkStyle;
            double lMinLegElevation = 0D;
            if (lStyle != null)
                lMinLegElevation = lStyle.MinLegElevation;

            foreach (TelrarexGripData lGrip in grips)
                switch (lGrip.Id)
                {
                    case 0:
                        // The insertion point moves freely, but the leg follows only the part of
                        // the offset along the leg. Example: with the leg along (0,1), offset
                        // (3,4) moves the leader point and text position by (0,4).
                        InsertionPoint += offset;
                        //as the LevelMark aligns automatically
                        //the projection of the offset should be used
                        Vector3d lVectorY = LeaderPoint.GetVectorTo(TextPosition);
                        lVectorY = lVectorY / lVectorY.Length;
                        LeaderPoint += lVectorY * offset.DotProduct(lVectorY);
                        TextPosition += lVectorY * offset.DotProduct(lVectorY);
                        break;
                    case 1:
                        //as the LevelMark aligns automatically
                        //the projection of the offset should be used
                        Vector3d lVectorLeaderY = InsertionPoint.GetVectorTo(LeaderPoint);
                        lVectorLeaderY = lVectorLeaderY / lVectorLeaderY.Length;
                        // The leg slides along the insertion-to-leader direction by the projected
                        // offset, and the text position moves with it, so the leg length is kept.
                        double lLeaderOffset = offset.DotProduct(lVectorLeaderY);
                        LeaderPoint += lVectorLeaderY * lLeaderOffset;
                        TextPosition += lVectorLeaderY * lLeaderOffset;
                        break;
                    case 2:
                        //as the LevelMark aligns automatically
                        //the projection of the offset should be used
                        Vector3d lVectorTextY = LeaderPoint.GetVectorTo(TextPosition);
                        lVectorTextY = lVectorTextY / lVectorTextY.Length;
                        double lTextOffset = offset.DotProduct(lVectorTextY);
                        Point3d lTestPosition = TextPosition + lVectorTextY * lTextOffset;
                        // Clamps to the style minimum leg times OverallScale. Example: minimum 2,
                        // scale 1, text 5 units above the leader point and offset 4 down give a
                        // test point 1 unit above, so the text lands 2 units above instead.
                        if (lTestPosition.GetVectorTo(LeaderPoint).Length >= lMinLegElevation * OverallScale)
                        {
                            TextPosition = lTestPosition;
                        }
                        else
                        {
                            Vector3d lSymbolDir = LeaderPoint.GetVectorTo(lTestPosition).GetNormal();
                            if (lSymbolDir.Length > double.Epsilon)
                                TextPosition = LeaderPoint + lSymbolDir * lMinLegElevation * OverallScale;
                        }
                        break;
                    case 3:
                        // The base point lives only in xdata; SaveXProp after the loop writes it
                        // together with the other properties.
                        BasePoint += offset;
                        break;
                }
            //update Xdata to apply changes
            SaveXProp();
        }
        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            // base.TransformBy moves the leader geometry, so the xdata base point is transformed
            // here and saved.
            BasePoint = transform * BasePoint;
            SaveXProp();
        }
        /// <summary>
        /// Builds the mark from the style: a continuation line, the leg, the arrow, the value text,
        /// an optional comment and the shelf. Nothing is added when the style is not an
        /// ILevelMarkStyle.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            ILevelMarkStyle lStyle = Style as ILevelMarkStyle;
            if (lStyle == null)
                return;

            // World length of the plane's unit X vector, applied as an extra factor to every style
            // size below.
            double lPlaneScale = new Vector3d(BaseEntity.GetPlane(), Vector2d.XAxis).Length;
            Plane lPlane = new Plane(BaseEntity.GetPlane().PointOnPlane, BaseEntity.Normal);

            // direction from leader point to text position
            Vector3d lVectorY = (LeaderPoint.GetVectorTo(TextPosition)).GetNormal();
            // direction from leader point to insertion point
            Vector3d lPDir = (LeaderPoint.GetVectorTo(InsertionPoint)).GetNormal();

            Vector2d lVectorYAsVector2d = lVectorY.Convert2d(lPlane).GetNormal();
            Vector2d lPDirVector2d = lPDir.Convert2d(lPlane).GetNormal();
            Vector3d lProperVectorY;

            //for symbolic stamp direct display
            if (lVectorYAsVector2d.Y < 0)
            {
                // When the leg points down in plane coordinates it is flipped, so text offsets
                // along lProperVectorY never go down.
                lProperVectorY = -lVectorY;
            }

            else
            {
                lProperVectorY = lVectorY;
            }

            // Starts at the insertion point and runs past the leader point by ContinueBaseLine, on
            // the side away from the insertion point.
            Line lSymbolContinuationLine = new Line(InsertionPoint, LeaderPoint - lPDir * lStyle.ContinueBaseLine * lPlaneScale * OverallScale);
            lSymbolContinuationLine.SetPropertiesFrom(BaseEntity);
            entitySet.Add(lSymbolContinuationLine);

            //ENTITIES
            Line lVerticalLine = new Line(LeaderPoint, TextPosition);
            lVerticalLine.SetPropertiesFrom(BaseEntity);
            entitySet.Add(lVerticalLine);

            //=========ARROW==========
            double lArrowOffset = lStyle.ArrowWidth * lPlaneScale * OverallScale * Math.Cos(Math.PI / 4);

            Point2d lProjectedPoint = LeaderPoint.Convert2d(lPlane);

            Polyline lMarker = new Polyline();
            lMarker.SetPropertiesFrom(BaseEntity);
            // Three vertices form a V whose tip is near the leader point, raised along the leg by
            // ArrowWidth times cos 45°. Example: ArrowSize 3, scales 1, leg (0,1) and insertion
            // direction (1,0) put the arm ends at (3,3) and (-3,3) relative to the tip.
            lMarker.AddVertexAt(0, lProjectedPoint + ArrowSize * lPlaneScale * OverallScale * (lVectorYAsVector2d + lPDirVector2d) + lVectorYAsVector2d * lArrowOffset, 0D, lStyle.ArrowWidth * lPlaneScale * OverallScale, lStyle.ArrowWidth * lPlaneScale * OverallScale);
            lMarker.AddVertexAt(1, lProjectedPoint + lVectorYAsVector2d * lArrowOffset, 0D, lStyle.ArrowWidth * lPlaneScale * OverallScale, lStyle.ArrowWidth * lPlaneScale * OverallScale);
            lMarker.AddVertexAt(2, lProjectedPoint + ArrowSize * lPlaneScale * OverallScale * (lVectorYAsVector2d - lPDirVector2d) + lVectorYAsVector2d * lArrowOffset, 0D, lStyle.ArrowWidth * lPlaneScale * OverallScale, lStyle.ArrowWidth * lPlaneScale * OverallScale);

            CoordinateSystem3d cs = lPlane.GetCoordinateSystem();
            lMarker.TransformBy(Helpers.Geo.CSToWorld(cs.Origin, cs.Xaxis, cs.Yaxis));

            //=========ARROW END==========

            entitySet.Add(lMarker);

            DBText lSymbolDisplayText = new DBText();
            lSymbolDisplayText.SetPropertiesFrom(BaseEntity);

            if (string.IsNullOrEmpty(OverrideText))
                lSymbolDisplayText.TextString = DisplayValue;
            else
                lSymbolDisplayText.TextString = OverrideText;

            lSymbolDisplayText.TextStyleId = BaseEntity.TextStyleId;
            lSymbolDisplayText.Height = TextHeight * OverallScale;
            Extents3d lSymbolDisplayTextExtents = lSymbolDisplayText.GeometricExtents;
            // The text has no position yet and sits at the origin, so the X of its far extents
            // corner serves as its width.
            double lDisplayTextWidth = lSymbolDisplayTextExtents.MaxPoint.X;

            bool lDirectTextOutput = false;
            Vector3d lCrossingProduct = lProperVectorY.CrossProduct(lPDir);

            // The sign of (leg × insertion direction)·normal decides the layout. The text either
            // starts at the indent and reads away from the leg, or is shifted back by its width so
            // that it ends at the indent.
            if (lCrossingProduct.DotProduct(lPlane.Normal) > 0D)
            {
                lDirectTextOutput = true;
            }

            double lTextRotation = 0D;
            if (lDirectTextOutput == true)
            {
                // GetAngleTo returns an unsigned angle from 0 to π, so a cross product with the
                // plane X axis supplies the sign.
                lTextRotation = (-lPDirVector2d).GetAngleTo(Vector2d.XAxis);

                if (cs.Xaxis.CrossProduct(-lPDir).DotProduct(lPlane.Normal) < 0)
                    lTextRotation = -lTextRotation;
            }
            else
            {
                lTextRotation = lPDirVector2d.GetAngleTo(Vector2d.XAxis);
                if (cs.Xaxis.CrossProduct(lPDir).DotProduct(lPlane.Normal) < 0)
                    lTextRotation = -lTextRotation;
            }

            lSymbolDisplayText.Normal = lPlane.Normal;
            lSymbolDisplayText.Rotation = lTextRotation;

            if (lDirectTextOutput)
            {
                lSymbolDisplayText.Position = TextPosition + lProperVectorY * lStyle.TextElevation * lPlaneScale * OverallScale - lPDir * lStyle.TextIndent * lPlaneScale * OverallScale;
            }
            else
            {
                lSymbolDisplayText.Position = TextPosition + lProperVectorY * lStyle.TextElevation * lPlaneScale * OverallScale - lPDir * (lStyle.TextIndent * lPlaneScale * OverallScale + lDisplayTextWidth);
            }
            entitySet.Add(lSymbolDisplayText);

            if (!string.IsNullOrEmpty(CommentText))
            {
                DBText lSymbolCommentText = new DBText();
                lSymbolCommentText.SetPropertiesFrom(BaseEntity);

                lSymbolCommentText.TextString = CommentText;
                lSymbolCommentText.TextStyleId = BaseEntity.TextStyleId;

                // The comment uses the small text height and sits below the shelf by TextElevation
                // plus its own height, mirroring the value text above.
                lSymbolCommentText.Height = TextHeightSmall * OverallScale * lPlaneScale;

                double lCommentTextWidth = lSymbolCommentText.GeometricExtents.MaxPoint.X;

                lSymbolCommentText.Normal = lPlane.Normal;
                lSymbolCommentText.Rotation = lTextRotation;

                if (lDirectTextOutput)
                {
                    lSymbolCommentText.Position = TextPosition - lProperVectorY * (lStyle.TextElevation * lPlaneScale * OverallScale + TextHeightSmall * OverallScale * lPlaneScale) - lPDir * lStyle.TextIndent * lPlaneScale * OverallScale;
                }
                else
                {
                    lSymbolCommentText.Position = TextPosition - lProperVectorY * (lStyle.TextElevation * lPlaneScale * OverallScale + TextHeightSmall * lPlaneScale * OverallScale) - lPDir * (lStyle.TextIndent * lPlaneScale * OverallScale + lCommentTextWidth);
                }

                entitySet.Add(lSymbolCommentText);
            }

            // The shelf runs from the text position away from the insertion point, covering the
            // value text width, the indent and ContinueLeg.
            Line lHorizontalLine = new Line(TextPosition, TextPosition - lPDir * (lDisplayTextWidth + lStyle.TextIndent * lPlaneScale * OverallScale + lStyle.ContinueLeg * lPlaneScale * OverallScale));
            lHorizontalLine.SetPropertiesFrom(BaseEntity);
            entitySet.Add(lHorizontalLine);
        }

        /// <summary>
        /// Each call explodes into temporary entities, draws each one and disposes it; selection
        /// marker 1 is set once for all of them.
        /// </summary>
        public override bool WorldDraw(WorldDraw wd)
        {
            using (DBObjectCollection lEntitySet = new DBObjectCollection())
            {
                wd.SubEntityTraits.SetSelectionMarker(new IntPtr(1));
                this.Explode(lEntitySet);

                foreach (Drawable lEntity in lEntitySet)
                {
                    lEntity.WorldDraw(wd);
                    lEntity.Dispose();
                }
            }
            return true;
        }
        #endregion
    }
}
