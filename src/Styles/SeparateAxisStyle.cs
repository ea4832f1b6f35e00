/*
 * Holds the marker radius, marker offset, text style name and text height of a separate axis
 * style; only the text height setter rejects input. A read-only predefined subclass adds a fixed
 * GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [SibClassName("SeparateAxis")]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    internal class SeparateAxisStyle : Style, ISeparateAxisStyle
    {
        /// <summary>
        /// Defaults are 5.0 for the radius and 10.0 for the offset; neither setter checks its
        /// value, so zero or negative sizes are stored as given.
        /// </summary>
        private double markerRadius = 5.0;
        private double markerOffset = 10.0;
        private string _textStyleName = "GOST-2.304_Type-B";
        private double textHeight = 3.5;

        /// <summary>
        /// Radius of the separate axis marker
        /// </summary>
        [SibDisplayName("MarkerRadius")]
        [SibCategory("Global")]
        public double MarkerRadius
        {
            get { return markerRadius; }
            set { markerRadius = value; }
        }

        /// <summary>
        /// Offset of the separate axis marker relative plan boundaries
        /// </summary>
        [SibDisplayName("MarkerOffset")]
        [SibCategory("Global")]
        public double MarkerOffset
        {
            get { return markerOffset; }
            set { markerOffset = value; }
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
        /// Text height of the separate axis
        /// </summary>
        [SibDisplayName("TextHeight")]
        [SibCategory("Overridable")]
        public double TextHeight
        {
            get { return textHeight; }
            set
            {
                // Heights not greater than double.Epsilon, including 0, negatives and NaN, are
                // ignored, leaving the previous value (3.5 by default).
                if (value > double.Epsilon) textHeight = value;
            }
        }
    }


    /// <summary>
    /// This GUID matches the default separateAxisStyleId of OrthogonalGridPlanStyle, so changing
    /// only one of the two makes new grid plan styles point at an id that no predefined separate
    /// axis style declares.
    /// </summary>
    [System.Serializable]
    [PredefinedStyle("C1A5CAEE-22A2-4470-A6C3-C0FFF5772CDC")]
    [System.ComponentModel.ReadOnly(true)]
    internal class PredefinedSeparateAxisStyle : SeparateAxisStyle { }
}
