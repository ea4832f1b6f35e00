/*
 * Holds the sizes for allocation range entities as a serializable style with defaults for
 * arrowhead size, bar length and circle radius; a read-only predefined subclass adds only a fixed
 * style GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [SibClassName("AllocationRange")]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    internal class AllocationRangeStyle : Style, IAllocationRangeStyle
    {
        private double arrowheadSize = 3;
        private double barLength = 4.5;
        private double circleRadius = 0.75;

        [SibDisplayName("ArrowHeadSize")]
        [SibCategory("Global")]
        public double ArrowheadSize
        {
            get { return arrowheadSize; }
            // Negative values are silently dropped, so setting -1 keeps the previous size (3 by
            // default); zero is accepted, and NaN fails the comparison and is dropped as well.
            set { if (value >= 0) arrowheadSize = value; }
        }

        [SibDisplayName("BarLength")]
        [SibCategory("Global")]
        public double BarLength
        {
            get { return barLength; }
            set { barLength = value; }
        }

        [SibDisplayName("CircleRadius")]
        [SibCategory("Global")]
        public double CircleRadius
        {
            get { return circleRadius; }
            set { circleRadius = value; }
        }
    }

    [System.Serializable]
    [System.ComponentModel.ReadOnly(true)]
    [PredefinedStyle("1CC3982D-A280-47b9-93EF-3254CE819E12")]
    internal class PredefinedAllocationRangeStyle : AllocationRangeStyle { }
}
