/*
 * Collects the drawing parameters of a level mark: text heights and style name, text offsets, leg
 * and base line extensions, arrow sizes, decimal separator and plus-sign flag. Three setters
 * reject non-positive values, one rejects only negatives and the rest store any value. Several
 * properties are displayed under names that differ from their property names, so a display name
 * does not lead straight to the identifier. A read-only predefined subclass adds only a fixed
 * GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    [SibClassName("LevelMark")]
    internal class LevelMarkStyle : Style, ILevelMarkStyle
    {
        private double textHeight = 3.5;
        private double _textSmallHeight = 2.5;
        private string _textStyleName = "GOST-2.304_Type-B";
        /// <summary>
        /// The vertical and horizontal text offsets both default to 0.9 but are independent fields.
        /// </summary>
        private double _textElevation = 0.9;
        private double _textIndent = 0.9;
        private double _continueLeg = 1.5;
        /// <summary>
        /// Together with _continueLeg and _continueBaseLine (both 1.5) this sets the leg and base
        /// line geometry; of the three, only this one is guarded by its setter.
        /// </summary>
        private double _minLegElevation = 6;
        private double _continueBaseLine = 1.5;
        private double _arrowWidth = 0.5;
        private double _arrowSize = 2;
        private string _decimalSeparator = ",";
        private bool _showPlusSign = false;

        /// <summary>
        /// Elevation text height
        /// </summary>
        [SibCategory("Overridable")]
        [SibDisplayName("TextHeight")]
        public double TextHeight
        {
            get { return textHeight; }
            set
            {
                // Values not greater than double.Epsilon, including 0, negatives and NaN, are
                // silently ignored, so setting 0 keeps 3.5.
                if (value > double.Epsilon) textHeight = value;
            }
        }
        /// <summary>
        /// Small parts of elevation text height
        /// </summary>
        [SibCategory("Overridable")]
        [SibDisplayName("TextHeightSmall")]
        public double TextHeightSmall
        {
            get { return _textSmallHeight; }
            // Same strict positivity rule as TextHeight; the two heights are independent, so the
            // small height is never derived from the main one.
            set { if (value > double.Epsilon) _textSmallHeight = value; }
        }

        ///<summary>
        ///Text STYLE name.
        ///</summary>
        [SibDisplayName("TextStyleName")]
        [SibCategory("Overridable")]
        [System.ComponentModel.TypeConverter(typeof(TextStyleNameConverter))]
        public string TextStyleName
        {
            get { return _textStyleName; }
            set { _textStyleName = value; }
        }

        /// <summary>
        /// Offset of elevation text vertically from base level mark line
        /// </summary>
        [SibDisplayName("VerticalTextOffset")]
        [SibCategory("Global")]
        public double TextElevation
        {
            // Shown under the display name VerticalTextOffset rather than its property name; there
            // is no range check, so a negative offset is stored.
            get { return _textElevation; }
            set { _textElevation = value; }
        }

        /// <summary>
        /// Horizontal offset of text parts
        /// </summary>
        [SibDisplayName("HorizontalTextOffset")]
        [SibCategory("Global")]
        public double TextIndent
        {
            get { return _textIndent; }
            set { _textIndent = value; }
        }

        /// <summary>
        /// Length of leg's descending part
        /// </summary>
        [SibDisplayName("ContinueLeg")]
        [SibCategory("Global")]
        public double ContinueLeg
        {
            get { return _continueLeg; }
            set { _continueLeg = value; }
        }

        /// <summary>
        /// Minimal length of leg's elevation part
        /// </summary>
        [SibCategory("Global")]
        [SibDisplayName("MinLegElevation")]
        public double MinLegElevation
        {
            get { return _minLegElevation; }
            set
            {
                // Keeps the minimal leg elevation strictly positive; setting -2 leaves the
                // previous value (6 by default).
                if (value > double.Epsilon) _minLegElevation = value;
            }
        }

        /// <summary>
        /// Length of continuation of base level mark line
        /// </summary>
        [SibDisplayName("ContinueBaseLine")]
        [SibCategory("Global")]
        public double ContinueBaseLine
        {
            get { return _continueBaseLine; }
            set { _continueBaseLine = value; }
        }

        /// <summary>
        /// Arrow's width
        /// </summary>
        [SibDisplayName("ArrowWidth")]
        [SibCategory("Global")]
        public double ArrowWidth
        {
            get { return _arrowWidth; }
            set { _arrowWidth = value; }
        }

        /// <summary>
        /// Height of the arrow
        /// </summary>
        [SibDisplayName("ArrowHeadSize")]
        [SibCategory("Overridable")]
        public double ArrowSize
        {
            get { return _arrowSize; }
            // Displayed as ArrowHeadSize; accepts zero but ignores negatives and NaN, unlike the
            // text heights, which reject zero too.
            set { if (value >= 0) _arrowSize = value; }
        }

        [SibDisplayName("DecimalSeparator")]
        [SibCategory("Global")]
        public string DecimalSeparator
        {
            get { return _decimalSeparator; }
            // No check on the separator string; an empty string or null is stored as given.
            set { _decimalSeparator = value; }
        }

        [SibDisplayName("S_LevelMarkShowPlusSign")]
        [SibCategory("Overridable")]
        [System.ComponentModel.TypeConverter(typeof(YesNoConverter))]
        public bool ShowPlusSign
        {
            get { return _showPlusSign; }
            set { _showPlusSign = value; }
        }
    }

    [System.Serializable]
    [System.ComponentModel.ReadOnly(true)]
    [PredefinedStyle("F4C77DA3-994F-446b-AE81-46DEEE8D7B14")]
    internal class PredefinedLevelMarkStyle : LevelMarkStyle { }
}
