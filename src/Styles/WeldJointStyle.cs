/*
 * Holds the sizes and joint type of a weld joint style: stripe heights and step, series lengths
 * for plain, angular and butt welds, space and interval lengths, and large and small cross
 * dimensions. Every setter stores its value without a range check, and all properties sit in the
 * Overridable category. A read-only predefined subclass adds only a fixed GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    [SibClassName("WeldJoint")]
    internal class WeldJointStyle : Style, IWeldJointStyle
    {
        private double m_smallStripeHeight = 2.0;
        private double m_largeStripeHalfHeight = 2;
        private double m_stripeStep = 2;
        /// <summary>
        /// Three series lengths are kept side by side, 4.0 for SeriesLength, 5.0 for
        /// AngularSeriesLength and 9.0 for ButtSeriesLength; each has its own setter and none is
        /// derived from another.
        /// </summary>
        private double m_seriesLength = 4.0;
        private double m_angularSeriesLength = 5.0;
        private double m_buttSeriesLength = 9.0;
        /// <summary>
        /// Space length and series interval both default to 3.0 but are separate fields, so editing
        /// one leaves the other unchanged.
        /// </summary>
        private double m_spaceLength = 3.0;
        private double m_seriesInterval = 3.0;
        private double m_largeCrossHalfHeight = 2;
        private double m_largeCrossStep = 4.5;
        private double m_smallCrossHeight = 2;
        private double m_smallCrossStep = 2.5;
        /// <summary>
        /// Has no initializer, so a new style starts with the WeldJointType value whose underlying
        /// number is 0.
        /// </summary>
        private WeldJointType m_jointType;

        [SibDisplayName("S_WeldJointSmallStripeHeight")]
        [SibCategory("Overridable")]
        public double SmallStripeHeight
        {
            get { return m_smallStripeHeight; }
            // No validation: 0 or a negative height is stored as given, as in every setter of this
            // class.
            set { m_smallStripeHeight = value; }
        }

        [SibDisplayName("S_WeldJointLargeStripeHalfHeight")]
        [SibCategory("Overridable")]
        public double LargeStripeHalfHeight
        {
            get { return m_largeStripeHalfHeight; }
            set { m_largeStripeHalfHeight = value; }
        }

        [SibDisplayName("S_WeldJointStripeStep")]
        [SibCategory("Overridable")]
        public double StripeStep
        {
            get { return m_stripeStep; }
            set { m_stripeStep = value; }
        }

        /// <summary>
        /// AngularSeriesLength and ButtSeriesLength use display names without the S_ prefix that
        /// the other weld joint properties carry.
        /// </summary>
        [SibCategory("Overridable")]
        [SibDisplayName("WeldJointAngularSeriesLength")]
        public double AngularSeriesLength
        {
            get { return m_angularSeriesLength; }
            set { m_angularSeriesLength = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("WeldJointButtSeriesLength")]
        public double ButtSeriesLength
        {
            get { return m_buttSeriesLength; }
            set { m_buttSeriesLength = value; }
        }

        [SibDisplayName("S_WeldJointSeriesLength")]
        [SibCategory("Overridable")]
        public double SeriesLength
        {
            get { return m_seriesLength; }
            set { m_seriesLength = value; }
        }

        [SibDisplayName("S_WeldJointSpaceLength")]
        [SibCategory("Overridable")]
        public double SpaceLength
        {
            get { return m_spaceLength; }
            set { m_spaceLength = value; }
        }

        [SibDisplayName("S_WeldJointSeriesInterval")]
        [SibCategory("Overridable")]
        public double SeriesInterval
        {
            get { return m_seriesInterval; }
            set { m_seriesInterval = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("S_WeldJointLargeCrossHalfHeight")]
        public double LargeCrossHalfHeight
        {
            get { return m_largeCrossHalfHeight; }
            set { m_largeCrossHalfHeight = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("S_WeldJointLargeCrossStep")]
        public double LargeCrossStep
        {
            get { return m_largeCrossStep; }
            set { m_largeCrossStep = value; }
        }

        [SibDisplayName("S_WeldJointSmallCrossHeight")]
        [SibCategory("Overridable")]
        public double SmallCrossHeight
        {
            get { return m_smallCrossHeight; }
            set { m_smallCrossHeight = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("S_WeldJointSmallCrossStep")]
        public double SmallCrossStep
        {
            get { return m_smallCrossStep; }
            set { m_smallCrossStep = value; }
        }

        [SibDisplayName("S_WeldJointJointType")]
        [SibCategory("Overridable")]
        public WeldJointType JointType
        {
            get { return m_jointType; }
            set { m_jointType = value; }
        }
    }


    /// <summary>
    /// Has no members, so it inherits every default above; it is marked ReadOnly(true) for
    /// component-model consumers, and the attribute carries its fixed GUID.
    /// </summary>
    [System.Serializable]
    [System.ComponentModel.ReadOnly(true)]
    [PredefinedStyle("C7DBFA84-99BF-4f33-A92A-8B4732C1D4EA")]
    internal class PredefinedWeldJointStyle : WeldJointStyle { }
}
