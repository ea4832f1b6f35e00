/*
 * Models a drawing sheet frame as an AutoCAD block reference whose private block definition holds
 * an inner and an outer rectangle plus two text labels. Sheet sizes come from the A0–A5 series,
 * found by halving 1189 × 841 mm, and one side can be multiplied. Static helpers turn a
 * designation, multiplicity, orientation and side choice into integer side lengths and frame
 * corners. They convert millimetres to inches when the current paper-space layout plots in inches,
 * and the layout and its scale stay cached in static fields until UpdateLayoutInfo clears them.
 * Create builds a new definition through GetBlockTableRecordId and inserts a reference at the
 * layout's printable lower-left corner inside the caller's transaction. Property setters store the
 * new value and, unless loading, call UpdateBaseObject, which redraws the geometry in its own
 * transaction and first gives the reference a fresh definition if other references share it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using System.Diagnostics;
using Telrarex.Helpers;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Properties;
using Telrarex.Styles;
using Telrarex.GripPoints;
using Autodesk.AutoCAD.Colors;
using Telrarex.Commands;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.ApplicationServices;

namespace Telrarex.Entities
{
    /// <summary>
    /// Wrapper over a BlockReference that exposes the sheet parameters as properties; the block
    /// geometry is drawn from the block origin (0,0), which is the lower-left outer corner of the
    /// sheet.
    /// </summary>
    public class Format : ExactWrapper<BlockReference>, IFormat
    {
        /// <summary>
        /// Long and short sides of A0 in millimetres; every other sheet size is derived by halving
        /// these.
        /// </summary>
        private const double A0Max = 1189;
        private const double A0Min = 841;
        /// <summary>
        /// Largest multiplicity for each designation index 0–5, read by IsValidMultiplicity; A5
        /// allows only 1.
        /// </summary>
        private static readonly int[] s_maxMult = new int[] { 3, 4, 5, 7, 9, 1 };
        /// <summary>
        /// True only while LoadDefaultsFromStyle runs, so setters fired by style loading skip
        /// validation and redraw.
        /// </summary>
        private bool m_defaultsLoading = false;

        private FormatDesignation m_designation = FormatDesignation.A0;
        private int m_multiplicity = 1;
        private bool m_isLandscape = true;
        private bool m_byShortSide = true;
        private string m_surname = "";

        /// <summary>
        /// NaN marks the cached layout scale as stale; LayoutScale recomputes it, together with
        /// s_layout, on the next read.
        /// </summary>
        private static double s_layoutScale = double.NaN;
        /// <summary>
        /// Returns 25.4 when the current layout plots in inches and 1.0 for model space, millimetre
        /// layouts or a layout that cannot be found; callers divide millimetre sizes by it to get
        /// layout units.
        /// </summary>
        internal static double LayoutScale
        {
            get
            {
                if (Double.IsNaN(s_layoutScale))
                {
                    // Defaults are written before the lookup so that model space or a failed
                    // lookup still leaves a cached 1.0 and a null layout.
                    s_layoutScale = 1.0;
                    s_layout = null;
                    Document doc = Application.DocumentManager.MdiActiveDocument;
                    Database db = doc.Database;
                    Autodesk.AutoCAD.DatabaseServices.TransactionManager transMans = db.TransactionManager;
                    string layoutName = LayoutManager.Current.CurrentLayout;
                    // Model space keeps scale 1.0 and a null layout, which makes LeftDownCorner
                    // fall back to the origin.
                    if (layoutName != "Model")
                    {
                        ObjectId layout_Id = LayoutManager.Current.GetLayoutId(layoutName);
                        if (!layout_Id.IsNull)
                        {
                            Layout layout = (Layout)transMans.GetObject(layout_Id, OpenMode.ForRead);
                            if (layout != null)
                            {
                                // The opened Layout is cached here and read later by
                                // LeftDownCorner for its plot origin, margins and rotation.
                                s_layout = layout;
                                Point2d initOrigin = layout.PlotOrigin;
                                Extents2d margins = layout.PlotPaperMargins;
                                Point2d circu = margins.MinPoint;
                                Vector2d offset = new Vector2d(-circu.X, -margins.MinPoint.Y);
                                    // Only inch paper changes the scale; every other paper unit
                                    // keeps 1.0.
                                    if (layout.PlotPaperUnits == PlotPaperUnit.Inches)
                                    {
                                        s_layoutScale = 25.4;
                                    }
                            }
                        }
                    }
                }
                return s_layoutScale;
            }
        }

        private static Layout s_layout = null;
        /// <summary>
        /// Reading Layout forces the LayoutScale computation first, because that getter is where
        /// s_layout is filled.
        /// </summary>
        internal static Layout Layout
        {
            get 
            {
                if (Double.IsNaN(s_layoutScale))
                {
                    s_layoutScale = LayoutScale;
                }
                return s_layout; 
            }
        }

        /// <summary>
        /// Marks both cached values stale; call it when the current layout or its plot settings
        /// change so the next read of LayoutScale or Layout reflects them.
        /// </summary>
        internal static void UpdateLayoutInfo()
        {
            s_layoutScale = Double.NaN;
            s_layout = null;
        }

        /// <summary>
        /// Wraps AutoCAD drawing entity into application entity "Format".
        /// </summary>
        /// <param name="acadEnt">AutoCAD entity to be wrapped.</param>
        public Format(Autodesk.AutoCAD.DatabaseServices.Entity acadEnt)
            : base(acadEnt)
        {
            this.OnProperty();
        }

        /// <summary>
        /// Used by Create: style defaults are loaded first and the values in data are then written
        /// straight into the fields, so the requested sheet overrides the style and no setter
        /// triggers a redraw of the freshly built block.
        /// </summary>
        internal Format(Autodesk.AutoCAD.DatabaseServices.Entity acadEnt, FormatData data)
            : base(acadEnt)
        {
            this.OnProperty();
            this.InitDefaultStyle();
            LoadDefaultsFromStyle();
            m_designation = (FormatDesignation)data.Number;
            m_isLandscape = data.IsLandscape;
            m_multiplicity = data.Multiplicity;
            m_byShortSide = data.ByShortSide;
            m_surname = data.Surname;
            // Stored after every field is set so the saved properties match data rather than the
            // style defaults.
            this.SaveXProp();
        }

        public Format(Autodesk.AutoCAD.DatabaseServices.Entity acadEnt, Overrule overrule)
            : base(acadEnt, overrule)
        {
            this.OnProperty();
        }

        public Point3d Origin
        {
            get
            {
                return this.BaseEntity.Position;
            }
            set
            {
                this.BaseEntity.Position = value;
            }
        }

        /// <summary>
        /// Inner frame corners lie 20 mm right of the insertion point and 5 mm in from the other
        /// edges, multiplied by OverallScale. Example: A4 landscape (297 × 210) at scale 1 and
        /// position (0,0) gives a top-left of (20, 205).
        /// </summary>
        public Point3d InnerTopLeft
        {
            get
            {
                int xSide, ySide;
                GetSizes(Data, out xSide, out ySide);
                Point3d position = this.BaseEntity.Position;
                return new Point3d(position.X + 20 * OverallScale, position.Y + (ySide - 5) * OverallScale, position.Z);
            }
        }

        /// <summary>
        /// Needs no sheet size, because it depends only on the fixed left and bottom margins.
        /// </summary>
        public Point3d InnerBottomLeft
        {
            get
            {
                Point3d position = this.BaseEntity.Position;
                return new Point3d(position.X + 20 * OverallScale, position.Y + 5 * OverallScale, position.Z);
            }
        }

        /// <summary>
        /// Example: A4 landscape at scale 2 from (0,0) gives (584, 410), that is (297 − 5) × 2 and
        /// (210 − 5) × 2.
        /// </summary>
        public Point3d InnerTopRight
        {
            get
            {
                int xSide, ySide;
                GetSizes(Data, out xSide, out ySide);
                Point3d position = this.BaseEntity.Position;
                return new Point3d(position.X + (xSide - 5) * OverallScale, position.Y + (ySide - 5) * OverallScale, position.Z);
            }
        }

        public Point3d InnerBottomRight
        {
            get
            {
                int xSide, ySide;
                GetSizes(Data, out xSide, out ySide);
                Point3d position = this.BaseEntity.Position;
                return new Point3d(position.X + (xSide - 5) * OverallScale, position.Y + 5 * OverallScale, position.Z);
            }
        }

        /// <summary>
        /// Exact long side: even designations halve A0's long side and odd ones halve its short
        /// side. Examples: 2 gives 1189 / 2 = 594.5 and 3 gives 841 / 2 = 420.5.
        /// </summary>
        private static double FractionalMaxSide(int designation)
        {
            if ((designation & 1) == 0)
            {
                double k = Math.Pow(2, designation / 2);
                return (A0Max / k);
            }
            double k1 = Math.Pow(2, ((designation - 1) / 2));
            return (A0Min / k1);
        }

        /// <summary>
        /// Exact short side, one halving step behind the long side. Examples: 1 gives 1189 / 2 =
        /// 594.5, 4 gives 841 / 4 = 210.25 and 5 gives 1189 / 8 = 148.625.
        /// </summary>
        private static double FractionalMinSide(int designation)
        {
            if ((designation & 1) == 0)
            {
                double k = Math.Pow(2, designation / 2);
                return (A0Min / k);
            }
            double k1 = Math.Pow(2, ((designation + 1) / 2));
            return (A0Max / k1);
        }

        /// <summary>
        /// Truncates to whole millimetres; the added 0.0001 stops a value that lands just below an
        /// integer through floating-point error from losing a millimetre. Example: 594.5 becomes
        /// 594.
        /// </summary>
        internal static int MaxSide(int designation)
        {
            double side = FractionalMaxSide(designation);
            return (int)(side + 0.0001);
        }

        internal static int MinSide(int designation)
        {
            double side = FractionalMinSide(designation);
            return (int)(side + 0.0001);
        }

        /// <summary>
        /// Scans designations 0–5 from the largest sheet and looks for a truncated long side equal
        /// to maxSize. Sides only shrink, so it returns -1 as soon as a side is smaller than
        /// maxSize. Example: 297 returns 4, while 300 returns -1 at i = 4.
        /// </summary>
        internal static int GetDesignation(double maxSize)
        {
            for (int i = 0; i < 6; ++i)
            {
                double side = MaxSide(i);
                if (side == maxSize)
                {
                    return i;
                }
                else if (side < maxSize)
                {
                    return -1;
                }
            }
            return -1;
        }

        /// <summary>
        /// Multiplies the short side when byShortSide is true and the long side otherwise,
        /// truncating after the multiplication. Example: designation 4 with mult 3 and byShortSide
        /// gives varSide 630 (210.25 × 3 = 630.75) and constSide 297; with byShortSide false it
        /// gives 210 and 891.
        /// </summary>
        internal static void GetSizes(int designation, int mult, bool byShortSide, out int varSide, out int constSide)
        {
            double min = FractionalMinSide(designation);
            double max = FractionalMaxSide(designation);
            if (byShortSide)
            {
                varSide = (int)(min * mult + 0.0001);
                constSide = (int)(max + 0.0001);
            }
            else
            {
                varSide = (int)(min + 0.0001);
                constSide = (int)(max * mult + 0.0001);
            }
        }

        /// <summary>
        /// Puts the longer side along X in landscape and along Y in portrait; a multiplied side may
        /// become the longer one. Example: A4 × 3 by the short side in landscape gives 630 × 297.
        /// </summary>
        internal static void GetSizes(FormatData data, out int xSide, out int ySide)
        {
            int varSide, constSide;
            GetSizes(data.Number, data.Multiplicity, data.ByShortSide, out varSide, out constSide);
            int min = Math.Min(varSide, constSide);
            int max = Math.Max(varSide, constSide);
            if (data.IsLandscape)
            {
                xSide = max;
                ySide = min;
            }
            else
            {
                ySide = max;
                xSide = min;
            }
        }

        /// <summary>
        /// Inner frame corners relative to the block origin, 20 mm from the left and 5 mm from the
        /// other edges, then divided into layout units. Example: A4 landscape on an inch layout
        /// gives xMin = 20 / 25.4 ≈ 0.787.
        /// </summary>
        internal static void GetCorners(FormatData data, out double xMin, out double xMax, out double yMin, out double yMax)
        {
            int xSide, ySide;
            GetSizes(data, out xSide, out ySide);
            xMin = 20;
            xMax = xSide - 5;
            yMin = 5;
            yMax = ySide - 5;
            double lScale = LayoutScale;
            if (lScale != 1.0)
            {
                xMin /= lScale;
                xMax /= lScale;
                yMin /= lScale;
                yMax /= lScale;
            }
        }

        /// <summary>
        /// The origin is in layout units, so it is scaled up to millimetres, the margins are added
        /// and the sum is scaled back; the net result is origin plus margin / lScale.
        /// </summary>
        internal static void GetCorners(Point2d origin, FormatData data, out double xMin, out double xMax, out double yMin, out double yMax)
        {
            double lScale = LayoutScale;

            int xSide, ySide;
            GetSizes(data, out xSide, out ySide);
            xMin = lScale * origin.X + 20;
            xMax = lScale * origin.X + xSide - 5;
            yMin = lScale * origin.Y + 5;
            yMax = lScale * origin.Y + ySide - 5;
            
            if (lScale != 1.0)
            {
                xMin /= lScale;
                xMax /= lScale;
                yMin /= lScale;
                yMax /= lScale;
            }
        }

        /// <summary>
        /// Same unit handling as GetCorners, but with no margins, which gives the full sheet
        /// outline.
        /// </summary>
        internal static void GetOuterCorners(Point2d origin, FormatData data, out double xMin, out double xMax, out double yMin, out double yMax)
        {
            double lScale = LayoutScale;

            int xSide, ySide;
            GetSizes(data, out xSide, out ySide);
            xMin = lScale * origin.X;
            xMax = lScale * origin.X + xSide;
            yMin = lScale * origin.Y;
            yMax = lScale * origin.Y + ySide;

            if (lScale != 1.0)
            {
                xMin /= lScale;
                xMax /= lScale;
                yMin /= lScale;
                yMax /= lScale;
            }
        }

        /// <summary>
        /// Accepts designations 0–5 and multiplicities from 1 up to s_maxMult; 2 is accepted only
        /// for A0, because for smaller sheets the Multiplicity setter treats it as a step to the
        /// next larger size. Example: (4, 9) is valid, while (3, 2) and (5, 3) are not.
        /// </summary>
        internal static bool IsValidMultiplicity(int designation, int mult)
        {
            if (designation < 0 || designation > 5 || mult < 1)
            {
                return false;
            }
            int max = s_maxMult[designation];
            if (mult > max)
            {
                return false;
            }
            if (mult == 2 && designation != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The plain lists hold exactly the values IsValidMultiplicity accepts. The extended lists
        /// add the navigation values the Multiplicity setter understands: -1 steps to the next
        /// smaller sheet and 2 to the next larger one. A5 has no -1, and an out-of-range
        /// designation yields an empty array.
        /// </summary>
        internal static int[] GetValidMultiplicity(int designation, bool extended)
        {
            if (extended)
            {
                switch (designation)
                {
                    case 0:
                        return new int[] { -1, 1, 2, 3 };
                    case 1:
                        return new int[] { -1, 1, 2, 3, 4 };
                    case 2:
                        return new int[] { -1, 1, 2, 3, 4, 5 };
                    case 3:
                        return new int[] { -1, 1, 2, 3, 4, 5, 6, 7 };
                    case 4:
                        return new int[] { -1, 1, 2, 3, 4, 5, 6, 7, 8, 9 };
                    case 5:
                        return new int[] { 1,2 };
                    default:
                        break;
                }
            }
            else
            {
                switch (designation)
                {
                    case 0:
                        return new int[] { 1, 2, 3 };
                    case 1:
                        return new int[] { 1, 3, 4 };
                    case 2:
                        return new int[] { 1, 3, 4, 5 };
                    case 3:
                        return new int[] { 1, 3, 4, 5, 6, 7 };
                    case 4:
                        return new int[] { 1, 3, 4, 5, 6, 7, 8, 9 };
                    case 5:
                        return new int[] { 1 };
                    default:
                        break;
                }
            }
            return new int[]{};
        }

        /// <summary>
        /// Public entry point that always returns the extended list, so callers see -1 and 2 among
        /// the choices.
        /// </summary>
        public static int[] GetValidMultiplicity(int designation)
        {
            return Format.GetValidMultiplicity(designation, true);
        }

        internal static string GetValidMultiplicityString(int designation, string delim, bool extended)
        {
            return Format.GetValidMultiplicityString(designation, "", delim, extended);
        }

        /// <summary>
        /// Puts prefix before every value and delim between values. Example: designation 5 with an
        /// empty prefix, delimiter ";" and extended set gives "1;2"; an empty list gives an empty
        /// string.
        /// </summary>
        internal static string GetValidMultiplicityString(int designation, string prefix, string delim, bool extended)
        {
            int[] mults = Format.GetValidMultiplicity(designation, extended);
            if (mults.Length == 0)
            {
                return "";
            }
            string s = prefix + mults[0];
            for (int i = 1; i < mults.Length; ++i)
            {
                s += delim + prefix + mults[i];
            }
            return s;
        }

        /// <summary>
        /// Infers orientation and designation from an extent: the longer side becomes width and
        /// must match a standard long side exactly. A square extent counts as portrait. On failure
        /// it returns false and leaves both ref arguments unchanged. Example: 210 × 297 is portrait
        /// with width 297, which gives designation 4.
        /// </summary>
        internal static bool GetDefaultParams(Point2d minPoint, Point2d maxPoint, ref int designation, ref bool isLandscape)
        {
            bool isLandscape_loc = false;
            double width = maxPoint.X - minPoint.X;
            double height = maxPoint.Y - minPoint.Y;
            if (width > height)
            {
                isLandscape_loc = true;
            }
            else
            {
                isLandscape_loc = false;
                double tmp = width;
                width = height;
                height = tmp;
            }
            int designation_loc = Format.GetDesignation(width);
            if (designation_loc == -1)
            {
                return false;
            }
            designation = designation_loc;
            isLandscape = isLandscape_loc;
            return true;
        }

        internal bool IsLandscape
        {
            get
            {
                return m_isLandscape;
            }
        }

        /// <summary>
        /// Builds a new FormatData from the current fields each time it is read; the redraw, the
        /// size helpers and the corner properties all work from this snapshot.
        /// </summary>
        internal FormatData Data
        {
            get
            {
                return new FormatData((int)m_designation, m_isLandscape, m_multiplicity, m_byShortSide) { Surname = m_surname };
            }
        }

        public override string EntityName
        {
            get { return Resources.Format; }
        }

        /// <summary>
        /// 1071 is the DXF extended-data group code for a 32-bit integer and 1000 the code for a
        /// string.
        /// </summary>
        [XProperty((short)1071, FormatDesignation.A0)]
        public FormatDesignation Designation
        {
            get
            {
                return m_designation;
            }
            // Outside loading, a change resets the multiplicity to 1 when the new size does not
            // allow it, then redraws. Example: A4 × 9 changed to A2 becomes A2 × 1, because A2
            // allows at most 5.
            set
            {
                if (m_designation != value)
                {
                    m_designation = value;
                    if (!IsLoading)
                    {
                        if (!IsValidMultiplicity((int)m_designation, Multiplicity))
                        {
                            m_multiplicity = 1;
                        }
                        UpdateBaseObject();
                    }
                }
            }
        }

        [XProperty((short)1071, 1)]
        public int Multiplicity
        {
            get
            {
                return m_multiplicity;
            }
            // While loading, the value is stored unchecked. Otherwise a valid value is stored, -1
            // moves to the next smaller sheet and 2 to the next larger one, each with multiplicity
            // 1, and any other invalid value leaves the property unchanged. Example: A3 with value
            // 2 becomes A2 × 1, and A4 with -1 becomes A5 × 1.
            set
            {
                if (m_multiplicity != value)
                {
                    if (IsLoading)
                    {
                        m_multiplicity = value;
                        return;
                    }
                    if (IsValidMultiplicity((int)m_designation, value))
                    {
                        m_multiplicity = value;
                        UpdateBaseObject();
                        return;
                    }
                    // Designations are compared and stepped as integers, and a higher number means
                    // a smaller sheet.
                    if (value == -1 && m_designation < FormatDesignation.A5)
                    {
                        m_designation = (FormatDesignation)((int)m_designation + 1);
                        m_multiplicity = 1;
                        UpdateBaseObject();
                        return;
                    }
                    if (value == 2 && m_designation > FormatDesignation.A0)
                    {
                        m_designation = (FormatDesignation)((int)m_designation - 1);
                        m_multiplicity = 1;
                        UpdateBaseObject();
                        return;
                    }
                }
            }
        }

        [XProperty((short)1071, FormatOrientation.Landscape)]
        public FormatOrientation Orientation
        {
            get
            {
                return m_isLandscape ? FormatOrientation.Landscape : FormatOrientation.Portrait;
            }
            // Stored as a bool; only an actual change of orientation triggers a redraw.
            set
            {
                bool boolValue = (value == FormatOrientation.Landscape);
                if (boolValue != m_isLandscape)
                {
                    m_isLandscape = boolValue;
                    if (!IsLoading)
                    {
                        UpdateBaseObject();
                    }
                }
            }
        }

        [XProperty((short)1071, true)]
        public bool ByShortSide
        {
            get
            {
                return m_byShortSide;
            }
            set
            {
                if (m_byShortSide != value)
                {
                    m_byShortSide = value;
                    if (!IsLoading)
                    {
                        UpdateBaseObject();
                    }
                }
            }
        }

        [XProperty((short)1000, "")]
        public string Surname
        {
            get
            {
                return m_surname;
            }
            // A change redraws, so the labels are rebuilt from the updated Data.
            set
            {
                if (m_surname != value)
                {
                    m_surname = value;
                    if (!IsLoading)
                    {
                        UpdateBaseObject();
                    }
                }
            }
        }

        /// <summary>
        /// Combines the style-defaults flag with the base loading state; every setter checks it to
        /// skip validation and redraw while values are being restored.
        /// </summary>
        internal bool IsLoading
        {
            get
            {
                return m_defaultsLoading || base.IsLoading;
            }
        }

        /// <summary>
        /// Needs an open transaction on the active document, because the definition is built
        /// through its top transaction and the reference is added with AddNewlyCreatedDBObject. The
        /// reference goes at the layout's printable lower-left corner, or the origin in model
        /// space. For annotative blocks the overall scale is applied, then the properties are saved
        /// again. Returns null only when no definition id came back.
        /// </summary>
        internal static Format Create(FormatData data)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Autodesk.AutoCAD.DatabaseServices.TransactionManager transMans = db.TransactionManager;

            ObjectId blockTableRecordId = Format.GetBlockTableRecordId(data);
            if (!blockTableRecordId.IsNull)
            {
                Point2d corner = Format.LeftDownCorner();
                Point3d position = new Point3d(corner.X, corner.Y, 0);
                BlockReference blockRef = new BlockReference(position, blockTableRecordId);
                BlockTableRecord btr = (BlockTableRecord)transMans.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                btr.AppendEntity(blockRef);
                transMans.AddNewlyCreatedDBObject(blockRef, true);
                Format wrapEnt = new Format(blockRef, data);
                if (blockRef.Annotative != AnnotativeStates.False)
                {
                    wrapEnt.OverallScale = SibCommands.GetOverallScale(db);
                }
                wrapEnt.SaveXProp();
                return wrapEnt;
            }
            return null;
        }

        /// <summary>
        /// Each call normally makes a new definition, because the name carries a fresh GUID, so
        /// each sheet owns its own geometry; the existing-name branch reuses a record only on a
        /// name clash.
        /// </summary>
        private static ObjectId GetBlockTableRecordId(FormatData data)
        {
            string btrName = @"Telrarex.Format{" + Guid.NewGuid().ToString() + '}';
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            Transaction trans = doc.TransactionManager.TopTransaction;
            ObjectId id = new ObjectId();
            BlockTable bt = (BlockTable)trans.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            BlockTableRecord btr = null;

            if (bt.Has(btrName))
            {
                id = bt[btrName];
            }
            else
            {
                bt.UpgradeOpen();

                // ByBlock colour makes every part display in the colour of the reference.
                EntityColor eColor = new EntityColor(ColorMethod.ByBlock);
                Color color = Color.FromEntityColor(eColor);

                // Create our new block table record...
                btr = new BlockTableRecord();
                // ... and set its properties
                btr.Name = btrName;
                // Add the new block to the block table
                bt.Add(btr);
                doc.TransactionManager.AddNewlyCreatedDBObject(btr, true);

                // create inner rectangle
                double xMin, xMax, yMin, yMax;
                // Corners are computed from the block origin, so the outer frame's lower-left
                // corner sits at the insertion point.
                Format.GetCorners(Point2d.Origin, data, out xMin, out xMax, out yMin, out yMax);

                FormatStyle fStyle = (FormatStyle)StyleManager.GetDefaultStyle(typeof(Format));

                // The rectangle is closed by repeating its first vertex, which gives five
                // vertices; UpdateBaseObject rewrites exactly indices 0–4.
                Polyline rect = new Polyline();
                rect.Linetype = SymbolUtilityServices.LinetypeContinuousName;
                rect.LineWeight = fStyle.InternalLineWeight;
                rect.AddPointToPolyline(new Point2d(xMin, yMin));
                rect.AddPointToPolyline(new Point2d(xMax, yMin));
                rect.AddPointToPolyline(new Point2d(xMax, yMax));
                rect.AddPointToPolyline(new Point2d(xMin, yMax));
                rect.AddPointToPolyline(new Point2d(xMin, yMin));
                rect.Color = color;
                btr.AppendEntity(rect);
                // The inner rectangle is appended before the outer one; UpdateBaseObject picks
                // polylines in enumeration order and then corrects the pair by start point.
                doc.TransactionManager.AddNewlyCreatedDBObject(rect, true);

                // The inner right edge is kept for placing the labels, because the next call
                // overwrites the corner variables with the outer values.
                double xMaxI = xMax;

                // create external rectangle
                Format.GetOuterCorners(Point2d.Origin, data, out xMin, out xMax, out yMin, out yMax);

                rect = new Polyline();
                rect.Linetype = SymbolUtilityServices.LinetypeContinuousName;
                rect.LineWeight = fStyle.ExternalLineWeight;
                rect.AddPointToPolyline(new Point2d(xMin, yMin));
                rect.AddPointToPolyline(new Point2d(xMax, yMin));
                rect.AddPointToPolyline(new Point2d(xMax, yMax));
                rect.AddPointToPolyline(new Point2d(xMin, yMax));
                rect.AddPointToPolyline(new Point2d(xMin, yMin));

                rect.Color = color;
                btr.AppendEntity(rect);
                doc.TransactionManager.AddNewlyCreatedDBObject(rect, true);

                // create texts

                ObjectId styleId = new ObjectId();
                DBText format = new DBText();
                format.TextString = data.FormatText;
                MLeaderWrapper.SetTextStyleName("GOST-2.304_Type-B", ref styleId, format);
                // The style id is assigned only when the lookup through MLeaderWrapper produced
                // one.
                if (!styleId.IsNull)
                {
                    format.TextStyleId = styleId;
                }
                // Labels sit at y = 1, inside the 5 mm bottom margin, 50 and 120 units left of the
                // inner right edge. Example: A4 landscape in millimetres puts the format label at
                // x = 242 and the copy label at x = 172.
                Point3d location = new Point3d(xMaxI - 50, 1, 0);
                format.Position = location;
               
                format.Height = 3;
                format.Color = color;
                btr.AppendEntity(format);
                doc.TransactionManager.AddNewlyCreatedDBObject(format, true);

                DBText copy = new DBText();
                copy.TextString = data.CopyText;
                MLeaderWrapper.SetTextStyleName("GOST-2.304_Type-B", ref styleId, copy);
                if (!styleId.IsNull)
                {
                    copy.TextStyleId = styleId;
                }
                location = new Point3d(xMaxI - 120, 1, 0);
                copy.Position = location;
                
                copy.Height = 3;
                copy.Color = color;
                btr.AppendEntity(copy);
                doc.TransactionManager.AddNewlyCreatedDBObject(copy, true);

                id = btr.ObjectId;
            }
            return id;
        }

        /// <summary>
        /// Redraws the block contents from Data in its own transaction. If the definition cannot be
        /// opened or anything throws, the transaction is disposed without a commit and the
        /// exception is traced, so the drawing keeps its previous geometry.
        /// </summary>
        private void UpdateBaseObject()
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                using (Transaction trans = doc.TransactionManager.StartTransaction())
                {
                    BlockTableRecord btr = (BlockTableRecord)trans.GetObject(BaseEntity.BlockTableRecord, OpenMode.ForWrite);
                    if (btr == null)
                    {
                        return;
                    }
                    ObjectIdCollection blockRefs = btr.GetBlockReferenceIds(true, true);
                    ObjectId newBlockTableRecordId;
                    // A shared definition, for example after the reference was copied, is replaced
                    // by a new one built for this reference alone, so the other references keep
                    // their sheet; the new contents are then rewritten below with the same values.
                    if (blockRefs.Count > 1)
                    {
                        btr.Dispose();
                        newBlockTableRecordId = Format.GetBlockTableRecordId(Data);
                        btr = (BlockTableRecord)trans.GetObject(newBlockTableRecordId, OpenMode.ForWrite);
                        BaseEntity.BlockTableRecord = newBlockTableRecordId;
                    }
                    
                    Polyline inner = null;
                    Polyline outer = null;
                    DBText fText = null;
                    DBText cText = null;
                    // Identifies parts by type and order: the first polyline is taken as inner and
                    // the second as outer. A text starting with the copy-label prefix becomes the
                    // copy label and any other text the format label. The loop stops once all four
                    // are found.
                    BlockTableRecordEnumerator enumer = btr.GetEnumerator();
                    while (enumer.MoveNext())
                    {
                        ObjectId id = enumer.Current;
                        DBObject obj = trans.GetObject(id, OpenMode.ForWrite);
                        if (obj is Polyline)
                        {
                            if (inner == null)
                            {
                                inner = obj as Polyline;
                            }
                            else if (outer == null)
                            {
                                outer = obj as Polyline;
                            }
                            else if (fText != null && cText != null)
                            {
                                break;
                            }
                        }
                        if (obj is DBText)
                        {
                            DBText label = obj as DBText;
                            string lText = label.TextString;
                            if (lText != null && lText.StartsWith("Копировал"))
                            {
                                cText = label;
                            }
                            else
                            {
                                fText = label;
                            }
                            if (inner != null && outer != null && fText != null && cText != null)
                            {
                                break;
                            }
                        }
                    }
                    // The inner rectangle starts 20 mm right of the outer one, so a smaller start
                    // X means the pair was picked the wrong way round. inner is never null here,
                    // because outer is only set after inner.
                    if (outer != null)
                    {
                        Point3d outerPnt1 = outer.StartPoint;
                        Point3d innerPnt1 = inner.StartPoint;
                        if (innerPnt1.X < outerPnt1.X)
                        {
                            Polyline tmp = inner;
                            inner = outer;
                            outer = tmp;
                        }
                    }

                    // Coordinates are rebuilt from the block origin, as in GetBlockTableRecordId.
                    double xMin, xMax, yMin, yMax;
                    Point2d origin = Point2d.Origin;
                    FormatData data = Data;
                    GetCorners(origin, data, out xMin, out xMax, out yMin, out yMax);
                    double xMaxI = xMax;
                    // Line weights are refreshed only when the entity's style is a FormatStyle.
                    FormatStyle fStyle = Style as FormatStyle;
                    
                    if (inner != null)
                    {
                        inner.SetPointAt(0, new Point2d(xMin, yMin));
                        inner.SetPointAt(1, new Point2d(xMax, yMin));
                        inner.SetPointAt(2, new Point2d(xMax, yMax));
                        inner.SetPointAt(3, new Point2d(xMin, yMax));
                        inner.SetPointAt(4, new Point2d(xMin, yMin));
                        if (fStyle != null)
                        {
                            inner.LineWeight = fStyle.InternalLineWeight;
                        }
                    }
                    if (outer != null)
                    {
                        GetOuterCorners(origin, data, out xMin, out xMax, out yMin, out yMax);
                        outer.SetPointAt(0, new Point2d(xMin, yMin));
                        outer.SetPointAt(1, new Point2d(xMax, yMin));
                        outer.SetPointAt(2, new Point2d(xMax, yMax));
                        outer.SetPointAt(3, new Point2d(xMin, yMax));
                        outer.SetPointAt(4, new Point2d(xMin, yMin));
                        if (fStyle != null)
                        {
                            outer.LineWeight = fStyle.ExternalLineWeight;
                        }
                    }

                    // Label positions follow the inner right edge kept in xMaxI, matching their
                    // placement when the block was created.
                    Point3d location = new Point3d(xMaxI - 50, 1, 0);
                    if (fText != null)
                    {
                        fText.TextString = data.FormatText;
                        fText.Position = location;
                    }
                    location = new Point3d(xMaxI - 120, 1, 0);
                    if (cText != null)
                    {
                        cText.TextString = data.CopyText;
                        cText.Position = location;
                    }

                    trans.Commit();
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the same fixed identifier for every instance of this wrapper.
        /// </summary>
        public override Guid GetClassID()
        {
            return new Guid("D2FFD87A-BE23-444b-A0D6-E36A36913D91");
        }

        /// <summary>
        /// Only the entities appended by the base call, from preCount onward, get this wrapper's
        /// colour and the reference's layer, replacing the ByBlock colour given at creation;
        /// entities already in the set are left alone.
        /// </summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            ObjectId layerId = this.BaseEntity.LayerId;
            int preCount = entitySet.Count;
            base.Explode(entitySet);
            int postCount = entitySet.Count;
            for (int i = preCount; i < postCount; ++i)
            {
                DBObject obj = entitySet[i];
                if (obj is Autodesk.AutoCAD.DatabaseServices.Entity)
                {
                    Autodesk.AutoCAD.DatabaseServices.Entity ent = obj as Autodesk.AutoCAD.DatabaseServices.Entity;
                    ent.Color = this.Color;
                    ent.LayerId = layerId;
                }
            }
        }

        /// <summary>
        /// Offers a single grip, with id 0, at the insertion point, so grips can move the frame but
        /// not resize it.
        /// </summary>
        public override void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            TelrarexGripData gripIns = new TelrarexGripData();
            gripIns.GripPoint = this.BaseEntity.Position;
            gripIns.Id = 0;
            grips.Add(gripIns);
        }

        /// <summary>
        /// Moves the insertion point by the offset for each grip of this application's grip type;
        /// nothing happens when the reference is not open for write or the offset has zero length.
        /// </summary>
        public override void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            if (!BaseEntity.IsWriteEnabled)
            {
                return;
            }
            foreach (GripData gripData in grips)
            {
                if (gripData is TelrarexGripData && !offset.IsZeroLength())
                {
                    this.BaseEntity.Position += offset;
                }
            }
        }

        /// <summary>
        /// True only while TransformBy runs, which tells SubOverallScaleChanged that the base
        /// transform is already scaling the reference.
        /// </summary>
        private bool m_transformContext;
        public override void TransformBy(Matrix3d transform)
        {
            m_transformContext = true;
            base.TransformBy(transform);
            m_transformContext = false;
        }

        /// <summary>
        /// The flag keeps IsLoading true during the base call, so properties set from the style are
        /// stored without validation or redraw.
        /// </summary>
        public override void LoadDefaultsFromStyle()
        {
            m_defaultsLoading = true;
            base.LoadDefaultsFromStyle();
            m_defaultsLoading = false;
        }

        /// <summary>
        /// Scales the reference by the ratio of new to old overall scale, skipping an old value of
        /// -1 and changes made during TransformBy. Example: going from 1 to 2 doubles ScaleFactors.
        /// Any exception is swallowed, and ScaleFactors then stays as it was.
        /// </summary>
        protected internal override void SubOverallScaleChanged(double dOld, double dNew)
        {
            try
            {
                if (dOld != -1 && !m_transformContext)
                {
                    this.BaseEntity.ScaleFactors = this.BaseEntity.ScaleFactors * (dNew / dOld);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Semicolon-separated extended list for the current designation, for example "-1;1;2;3"
        /// for A0.
        /// </summary>
        public string GetValidMultiplicityString()
        {
            return Format.GetValidMultiplicityString((int)m_designation, ";", true);
        }

        /// <summary>
        /// Maps a position in that same extended list back to its value; an index outside the list
        /// throws IndexOutOfRangeException. Example: on A0, index 0 gives -1, which the
        /// Multiplicity setter treats as a step to A1.
        /// </summary>
        public int GetMultiplicityByIndex(int index)
        {
            int[] mults = Format.GetValidMultiplicity((int)m_designation, true);
            return mults[index];
        }

        /// <summary>
        /// Places the sheet at the lower-left of the printable area. The plot margins are negated,
        /// with the axes swapped for 90 and 270 degree rotation and the maximum margins used for
        /// 180 and 270. The result is divided by the layout scale and added to the plot origin.
        /// Model space, a missing layout or any exception gives (0,0). Example: rotation 0, margins
        /// starting at (5, 7), scale 1 and plot origin (0,0) give (-5, -7).
        /// </summary>
        internal static Point2d LeftDownCorner()
        {
            try
            {
                Layout layout = Format.Layout;
                if (layout != null)
                {
                    double lScale = Format.LayoutScale;
                    Point2d initOrigin = layout.PlotOrigin;
                    Extents2d margins = layout.PlotPaperMargins;
                    Vector2d offset;
                    switch (layout.PlotRotation)
                    {
                        case PlotRotation.Degrees000:
                            offset = new Vector2d(-margins.MinPoint.X, -margins.MinPoint.Y);
                            break;

                        case PlotRotation.Degrees090:
                            offset = new Vector2d(-margins.MinPoint.Y, -margins.MinPoint.X);
                            break;

                        case PlotRotation.Degrees180:
                            offset = new Vector2d(-margins.MaxPoint.X, -margins.MaxPoint.Y);
                            break;

                        case PlotRotation.Degrees270:
                            offset = new Vector2d(-margins.MaxPoint.Y, -margins.MaxPoint.X);
                            break;

                        default:
                            offset = new Vector2d(-margins.MinPoint.X, -margins.MinPoint.Y);
                            break;
                    }
                    offset /= lScale;
                    Point2d origin = layout.PlotOrigin;
                    Point2d leftLowCorner = origin + offset;
                    return leftLowCorner;
                }
                return Point2d.Origin;
            }
            catch (System.Exception)
            {
            }
            return Point2d.Origin;
        }


        /// <summary>
        /// Returns 1.0 straight away when the reference's Annotative state is anything other than
        /// False. Otherwise it reads the current annotation scale from the entity's database, or
        /// from dbOverride when the entity has no database. If the entity lacks that scale it
        /// returns 0.0; with ANNOALLVISIBLE set it returns the entity's first scale instead, or 1.0
        /// when it has none. Exceptions are traced and the value reached so far is returned.
        /// </summary>
        private double GetActiveAnnoScale(Database dbOverride)
        {
            double dAnnoScale = 1.0;
            Database dwg = null;

            if (BaseEntity.Annotative != AnnotativeStates.False)
            {
                return dAnnoScale;
            }

            try
            {
                dwg = this.BaseEntity.Database;
                if (dwg == null)
                {
                    dwg = dbOverride;
                }

                if (dwg == null)
                {
                    return dAnnoScale;
                }

                ObjectContextCollection contextCollection = dwg.ObjectContextManager.GetContextCollection("ACDB_ANNOTATIONSCALES");
                AnnotationScale curScale = contextCollection.CurrentContext as AnnotationScale;
                if (curScale != null)
                {
                    if (curScale != null)
                        dAnnoScale = curScale.Scale;
                    if (!BaseEntity.HasContext(curScale))
                    {
                        dAnnoScale = 0.0;
                        bool bAllScalesVisible = Convert.ToBoolean(Application.GetSystemVariable("ANNOALLVISIBLE"));
                        if (bAllScalesVisible)
                        {
                            List<ObjectContext> ctxs = ObjectContexts.GetContexts(BaseEntity, "ACDB_ANNOTATIONSCALES");
                            if (ctxs.Count > 0)
                            {
                                AnnotationScale bestScale = ctxs[0] as AnnotationScale;
                                if (bestScale != null)
                                {
                                    dAnnoScale = bestScale.Scale;
                                }
                            }
                            else
                            {
                                // this object is not annotative
                                dAnnoScale = 1.0;
                            }
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }

            return dAnnoScale;
        }

        /// <summary>
        /// Holds the last result of UpdateCurrentScale.
        /// </summary>
        private double _currentScale = 1.0;
        /// <summary>
        /// Divides OverallScale by the annotation scale only when that scale is positive, so a 0.0
        /// from GetActiveAnnoScale leaves OverallScale as it is. Example: OverallScale 2 with
        /// annotation scale 0.5 gives 4.
        /// </summary>
        private double UpdateCurrentScale(double dAnnoScale)
        {
            _currentScale = OverallScale;
            if (dAnnoScale > double.Epsilon)
            {
                _currentScale /= dAnnoScale;
            }
            return _currentScale;
        }
    }
}
