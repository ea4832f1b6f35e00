/*
 * Builds a chain of textual style bases on top of TextualStyle: alignment first, then one branch
 * adds arrowhead type and size and another adds a small text height, which the nodal style extends
 * with a horizontal text gap. The fields are protected, so derived classes can write them directly
 * and skip the setter checks.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [Serializable]
    internal class TextualAlignedCommonStyle
        : TextualStyle
    {
        /// <summary>
        /// No initializer, so the alignment starts at the enum's zero value.
        /// </summary>
        protected TextAlignmentType _textAlignment;
        
        [SibDisplayName("TextAlignment")]
        [SibCategory("Overridable")]
        [System.ComponentModel.TypeConverter(typeof(SibEnumConverter))]
        public TextAlignmentType TextAlignment {
            get { return _textAlignment; }
            set { _textAlignment = value; }
        }
    }

    [Serializable]
    internal class TextualAlignedArrowCommonStyle
        : TextualAlignedCommonStyle
    {
        protected ArrowHeadType _arrowheadType = ArrowHeadType.Arrow;
        protected Double _arrowheadSize = 3;

        [SibDisplayName("ArrowHeadType")]
        [SibCategory("Overridable")]
        public ArrowHeadType ArrowHeadType
        {
            get { return _arrowheadType; }
            set { _arrowheadType = value; }
        }

        [SibDisplayName("ArrowHeadSize")]
        [SibCategory("Overridable")]
        public double ArrowHeadSize
        {
            get { return _arrowheadSize; }
            // Accepts zero but ignores negatives and NaN, keeping the old size.
            set { if (value >= 0) _arrowheadSize = value; }
        }
    }

    [Serializable]
    internal class TextualAlignedSecondaryCommonStyle
        : TextualAlignedCommonStyle
    {
        protected Double _textHeightSmall = 2.5;

        [SibDisplayName("TextHeightSmall")]
        [SibCategory("Overridable")]
        public double TextHeightSmall
        {
            get { return _textHeightSmall; }
            // Requires a strictly positive height: 0, negatives and NaN are ignored, so setting 0
            // leaves 2.5.
            set { if (value > Double.Epsilon) _textHeightSmall = value; }
        }
    }

    /// <summary>
    /// The common style for node lines
    /// </summary>
    [Serializable]
    internal class NodalCommonStyle : TextualAlignedSecondaryCommonStyle
    {
        protected double _horizontalTextGap = 1;

        [SibDisplayName("HorizontalTextGap")]
        [SibCategory("Global")]
        public double HorizontalTextGap
        {
            get { return _horizontalTextGap; }
            set { _horizontalTextGap = value; }
        }
    }
}
