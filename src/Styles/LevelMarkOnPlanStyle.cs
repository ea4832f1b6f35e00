/*
 * Holds the text and marker settings of a level mark on a plan: decimal separator, plus-sign flag,
 * text gap, text style name, text height and marker radius. Only TextHeight checks its input;
 * every other setter stores whatever it receives. A read-only predefined subclass adds only a
 * fixed GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    [SibClassName("LevelMarkOnPlan")]
    internal class LevelMarkOnPlanStyle : Style, ILevelMarkOnPlanStyle
    {
        private bool _showPlusSign = false;
        /// <summary>
        /// Kept as a string rather than a char, so a multi-character separator, an empty string or
        /// null can be assigned without any check.
        /// </summary>
        private string _decimalSeparator = ",";
        private double gap = 0.9;
        /// <summary>
        /// The default names a text style only by its name; nothing here checks that a style with
        /// that name exists.
        /// </summary>
        private string _textStyleName = "GOST-2.304_Type-B";
        private double textHeight = 3.5;
        private double markerRadius = 0.75;

        [SibCategory("Global")]
        [SibDisplayName("DecimalSeparator")]
        public string DecimalSeparator
        {
            get { return _decimalSeparator; }
            set { _decimalSeparator = value; }
        }

        /// <summary>
        /// Distance from nozzle to elevation text
        /// </summary>
        [SibCategory("Global")]
        [SibDisplayName("TextGap")]
        public double Gap
        {
            get { return gap; }
            set { gap = value; }
        }

        ///<summary>
        ///Text STYLE name.
        ///</summary>
        [SibCategory("Overridable")]
        [SibDisplayName("TextStyleName")]
        [System.ComponentModel.TypeConverter(typeof(TextStyleNameConverter))]
        public string TextStyleName
        {
            get { return _textStyleName; }
            set { _textStyleName = value; }
        }

        /// <summary>
        /// Elevations text height
        /// </summary>
        [SibCategory("Overridable")]
        [SibDisplayName("TextHeight")]
        public double TextHeight
        {
            get { return textHeight; }
            set
            {
                // Any value not greater than double.Epsilon, including 0, negatives and NaN, is
                // ignored, so the previous height (3.5 by default) is kept.
                if (value > double.Epsilon) textHeight = value;
            }
        }

        /// <summary>
        /// Nozzle radius (numeration marker) radius
        /// </summary>
        [SibCategory("Global")]
        [SibDisplayName("MarkerRadius")]
        public double MarkerRadius
        {
            get { return markerRadius; }
            set { markerRadius = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("S_LevelMarkShowPlusSign")]
        [System.ComponentModel.TypeConverter(typeof(YesNoConverter))]
        public bool ShowPlusSign
        {
            get { return _showPlusSign; }
            // Defaults to false; YesNoConverter is attached for editing the flag.
            set { _showPlusSign = value; }
        }
    }

    [System.Serializable]
    [System.ComponentModel.ReadOnly(true)]
    [PredefinedStyle("9315D930-8951-42bd-8CC4-20A0A6B3EB20")]
    internal class PredefinedLevelMarkOnPlanStyle : LevelMarkOnPlanStyle { }
}
