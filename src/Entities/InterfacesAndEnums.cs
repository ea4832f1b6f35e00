/*
 * Declares the shared vocabulary of the drawing entities: enums that pick shapes, units, patterns
 * and anchors, and interfaces that list each entity kind's settable geometry and parameters. Most
 * entity interfaces extend IMoniker, and most style interfaces extend ICommonStyle. A style
 * therefore carries the same numeric parameters as its entity, alongside an Id, a Name, a layer
 * and a color. Some style interfaces also mix in the textual sub-style interfaces. Several enums
 * carry attributes that tie a member to a predefined block, a scale factor, or a type converter
 * used in property editors.
 */
using System;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Styles;
using Telrarex.Helpers;
using Autodesk.AutoCAD.Colors;

namespace Telrarex.Entities
{
    /// <summary>
    /// Property editors show these members through SibEnumConverter rather than the default enum
    /// converter.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Telrarex.UI.SibEnumConverter))]
    public enum ArrowHeadType
    {
        /// <summary>
        /// Each ArrowHead attribute pairs a member with a predefined block name and, for Dot, a
        /// scale factor of 0.5. Arrow's block name is the empty string and HalfArrow's attribute
        /// sets neither value. Cut has no attribute at all, so a lookup of the attribute finds none
        /// for it.
        /// </summary>
        [ArrowHead(PredefinedBlockName = "_None")]
        None,
        [ArrowHead(PredefinedBlockName = "")]
        Arrow,
        [ArrowHead(PredefinedBlockName = "_Open")]
        OpenArrow,
        [ArrowHead()]
        HalfArrow,
        [ArrowHead(PredefinedBlockName = "_Dot", ScaleFactor=0.5)]
        Dot,
        Cut,
        [ArrowHead(PredefinedBlockName = "_Open90")]
        Corner,
        /// <summary>
        /// Browsable(false) keeps Custom out of property grids, so it can be assigned in code but
        /// is not offered there as a choice.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        Custom
    };
    public interface IAllocationRange : IMoniker
    {
        Point3d InsertionPoint { get; set; }

        Vector3d BaseDirection { get; set; }

        double FirstBoundary { get; set; }

        double SecondBoundary { get; set; }
    }
    /// <summary>
    /// Only sizes live here; the layer, color, name and id come from ICommonStyle.
    /// </summary>
    public interface IAllocationRangeStyle : ICommonStyle
    {
        double ArrowheadSize { get; set; }

        double CircleRadius { get; set; }

        double BarLength { get; set; }
    }
    public interface IArrowLeader : IMoniker
    {
        ArrowHeadType ArrowHeadType { get; set; }

        double ArrowHeadSize { get; set; }
    }
    public interface IBasicInscription : IMoniker
    {
        Point3d Position { get; set; }
    }
    public enum BasicInscriptionAnchorType
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        BottomLeftShifted,
        TopLeftShifted
    }
    public enum BoundingFormType
    {
        Wrong,
        Waterproofing,
        GroundBoundary,
        BoundaryHatching,
        ThermoInsulation,
        HatchStrip
    }
    /// <summary>
    /// Puts the stripe, hatch-stripe and ground-stripe parameters in one interface together with
    /// BoundaryType; StripeDirection is the only integer member.
    /// </summary>
    public interface IBoundingForm : IMoniker
    {
        BoundingFormType BoundaryType { get; set; }
        double StripeHeight { get; set; }
        double StripeStep { get; set; }
        double ElementHeight { get; set; }
        double StepCoefficient { get; set; }
        double BulgeCoefficient { get; set; }
        double StripeLength { get; set; }
        double SpaceLength { get; set; }
        double LineWidth { get; set; }
        double HatchStripeHeight { get; set; }
        double HatchStripeStep { get; set; }
        double HatchStripeAngle { get; set; }
        double GroundStripeHeight { get; set; }
        double GroundStripeStep { get; set; }
        double GroundStripeAngle { get; set; }
        int StripeDirection { get; set; }
    }
    /// <summary>
    /// Repeats IBoundingForm's numeric parameters but leaves out BoundaryType and StripeDirection,
    /// which exist only on the entity.
    /// </summary>
    public interface IBoundingFormStyle : ICommonStyle
    {
        double StripeHeight { get; set; }
        double StripeStep { get; set; }
        double ElementHeight { get; set; }
        double StepCoefficient { get; set; }
        double BulgeCoefficient { get; set; }
        double StripeLength { get; set; }
        double SpaceLength { get; set; }
        double LineWidth { get; set; }
        double HatchStripeHeight { get; set; }
        double HatchStripeStep { get; set; }
        double HatchStripeAngle { get; set; }
        double GroundStripeHeight { get; set; }
        double GroundStripeStep { get; set; }
        double GroundStripeAngle { get; set; }
    }
    /// <summary>
    /// The explicit values fix the integer each member converts to, so reordering the members would
    /// not change it. Both is 2, not a bitwise combination of First and Second.
    /// </summary>
    public enum BreakingLines
    {
        First = 0,
        Second = 1,
        Both = 2
    }
    public enum BreakingMaskingType
    {
        Inner,
        Outer
    }
    public enum BreakingType
    {
        Linear,
        Curvilinear,
        Cylindrical
    }
    public interface IBreaking : IMoniker
    {
        Point3d FirstPoint { get; set; }

        Point3d OutPoint { get; set; }

        BreakingMaskingType MaskingType { get; set; }

        Point3d SecondPoint { get; set; }

        Point3d Skew { get; set; }

        BreakingType Type { get; set; }

        BreakingLines Lines { get; set; }
    }
    public interface IBreakingStyle : ICommonStyle
    {
        double ZigzagLength { get; set; }

        double ZigzagWidth { get; set; }

        double Overhang { get; set; }

        double WaveRatio { get; set; }
    }
    /// <summary>
    /// Through this interface Id and Name are read-only; only the layer name and the color can be
    /// set.
    /// </summary>
    public interface ICommonStyle
    {
        Guid Id { get; }

        string Name { get; }

        string LayerName { get; set; }

        Color Color { get; set; }
    }
    public enum ContentAttachmentType
    {
        First,
        Last
    }
    /// <summary>
    /// Joins the multi-leader and arrow-leader contracts and adds two direction values.
    /// </summary>
    public interface ICrestedLeader : IMultiLeader, IArrowLeader
    {
        double CrestDirection { get; set; }
        double LeadersDirection { get; set; }
    }
    /// <summary>
    /// GradientValue has only a getter, while Units selects one of the DipKeyUnits forms.
    /// </summary>
    public interface IDipKey : IMoniker, ITextualLeader
    {
        double GradientValue { get; }
        Vector3d BaselineDirection { get; set; }
        bool IsOnPlan { get; set; }
        DipKeyUnits Units { get; set; }
    }
    public interface IDipKeyStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle
    {
        double ArrowHeadSize { get; set; }
        string DecimalSeparator { get; set; }
    }
    public enum DipKeyUnits
    {
        Ratio,
        Decimal,
        Percent,
        Permille,
        Degree
    }
    public enum EndMarkerType
    {
        Simple,
        Break,
        Right,
        Left,
        ArcLeft,
        ArcRight,
        BreakLeft,
        BreakRight,
        BreakMiddle,
        Stop,
        FilledCircle,
        Circle,
        TriangleMiddle,
        Triangle,
        LeftRight10,
        LeftRightA,
        Arrow10,
        ArrowSkew,
        TriangleFilled,
        Wave,
        BoxEmpty,
        BoxFilled,
        ArrowSkewRight,
        ArrowSkewLeft,
        ArrowEmpty,
        ArrowFilled
    }
    /// <summary>
    /// A1/B1 and A2/B2 are two pairs of sizes kept next to StartType and EndType; IEndMarkerStyle
    /// repeats the same four.
    /// </summary>
    public interface IEndMarker : IMoniker
    {
        EndMarkerType StartType { get; set; }
        EndMarkerType EndType { get; set; }
        double A1 { get; set; }
        double B1 { get; set; }
        double A2 { get; set; }
        double B2 { get; set; }
    }
    public interface IEndMarkerStyle : ICommonStyle
    {
        double A1 { get; set; }
        double B1 { get; set; }
        double A2 { get; set; }
        double B2 { get; set; }
    }
    /// <summary>
    /// Both format enums use SibEnum2Converter, unlike ArrowHeadType, which uses SibEnumConverter.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(Telrarex.UI.SibEnum2Converter))]
    public enum FormatDesignation
    {
        A0, A1, A2, A3, A4, A5
    }
    [System.ComponentModel.TypeConverter(typeof(Telrarex.UI.SibEnum2Converter))]
    public enum FormatOrientation
    {
        Landscape, Portrait
    }
    /// <summary>
    /// The explicit values 0 through 14 keep each pattern's integer fixed whatever the member
    /// order.
    /// </summary>
    public enum HatchPattern
    {
        Ansi31 = 0,
        Ansi32 = 1,
        Ansi34 = 2,
        Ansi37 = 3,
        Dots = 4,
        Net = 5,
        Solid = 6,
        Angle = 7,
        ArConc = 8,
        ArSand = 9,
        ArHbone = 10,
        Earth = 11,
        GOSTGround = 12,
        Gravel = 13,
        ArB816 = 14
    }
    
    public interface IFragmentMark : IMoniker
    {
        string FragmentName { get; set; }
        Point3d StartPoint { get; set; }
        Point3d EndPoint { get; set; }
        Point3d ContentsPosition { get; set; }
        bool UseLeader { get; set; }
        string TextStyleName { get; set; }
        double TextHeight { get; set; }
        bool MaskBackground { get; set; }
    }
    public interface IFragmentMarkStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle
    {
        double MinimalLeaderOffset { get; set; }
        double BraceRadius { get; set; }
    }
    /// <summary>
    /// Flags lets the quarters combine bitwise: TLQuarter | BRQuarter is 5 and marks two opposite
    /// quarters, all four together give 15, and None (0) marks none.
    /// </summary>
    [Flags]
    public enum HoleFillingType
    {
        None = 0,
        TLQuarter = 1,
        TRQuarter = 2,
        BLQuarter = 4,
        BRQuarter = 8
    }
    public interface IHoleFilling : IMoniker
    {
        HoleFillingType FillingType { get; set; }
        Point3d Position { get; set; }
        Point3d Direction { get; set; }
        double Diameter { get; set; }
        bool ShowScrew { get; set; }
        double ScrewOffset { get; set; }
    }
    public interface IHoleFillingStyle : ICommonStyle
    {
        double AxisOverhang { get; set; }
        double ScrewAngle { get; set; }
    }
    /// <summary>
    /// Has the same two members as IArrowLeader but does not extend IMoniker, so a style can hold
    /// arrow settings without being an entity.
    /// </summary>
    public interface ILeaderArrowSubStyle
    {
        ArrowHeadType ArrowHeadType { get; set; }
        double ArrowHeadSize { get; set; }
    }
    /// <summary>
    /// Value has only a getter, while the texts, positions and sizes can be set.
    /// </summary>
    public interface ILevelMark : IMoniker
    {
        double Value { get; }
        LevelMarkMarkerDir MarkerDir { get; set; }
        string OverrideText { get; set; }
        string CommentText { get; set; }
        Point3d InsertionPoint { get; set; }
        Point3d LeaderPoint { get; set; }
        Point3d TextPosition { get; set; }
        double ArrowSize { get; set; }
        double MeasurementScale { get; set; }
        bool ShowPlusSign { get; set; }
        double SymbolHeight { get; set; }
    }
}
