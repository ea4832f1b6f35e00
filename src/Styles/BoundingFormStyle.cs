/*
 * Keeps the dimensions of a bounding form style as a serializable settings object: stripe, element
 * and line sizes, two coefficients, and separate height, step and angle values for hatch stripes
 * and ground stripes. Every property is a plain get/set pair in the Overridable category with no
 * range check, so zero or negative values are stored exactly as given. The predefined subclass
 * adds no members and only marks the style read-only and attaches its GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    [SibClassName("BoundingForm")]
    internal class BoundingFormStyle : Style, IBoundingFormStyle
    {
        /// <summary>
        /// Each initializer supplies the value a newly constructed style starts with.
        /// </summary>
        private double m_stripeHeight = 10.0;
        private double m_stripeStep = 5.0;
        private double m_elementHeight = 10;
        /// <summary>
        /// StepCoefficient and BulgeCoefficient are stored as given; nothing in this class combines
        /// them with the height or step fields.
        /// </summary>
        private double m_stepCoefficient = 1.5;
        private double m_bulgeCoefficient = 0.2;
        private double m_stripeLength = 8;
        private double m_spaceLength = 6;
        private double m_lineWidth = 2;
        /// <summary>
        /// Hatch and ground stripes start with identical defaults (4.0 height, 4.5 step, 0 angle)
        /// but live in separate fields, so changing one group never alters the other.
        /// </summary>
        private double m_hatchStripeHeight = 4.0;
        private double m_hatchStripeStep = 4.5;
        private double m_hatchStripeAngle = 0;
        private double m_groundStripeHeight = 4.0;
        private double m_groundStripeStep = 4.5;
        private double m_groundStripeAngle = 0;

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormStripeHeight")]
        public double StripeHeight
        {
            get { return m_stripeHeight; }
            // No validation here or in the other setters of this class: a negative or zero stripe
            // height is kept as is.
            set { m_stripeHeight = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormStripeStep")]
        public double StripeStep
        {
            get { return m_stripeStep; }
            set { m_stripeStep = value; }
        }

        [SibDisplayName("BoundingFormElementHeight")]
        [SibCategory("Overridable")]
        public double ElementHeight
        {
            get { return m_elementHeight; }
            set { m_elementHeight = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormStepCoefficient")]
        public double StepCoefficient
        {
            get { return m_stepCoefficient; }
            set { m_stepCoefficient = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormBulgeCoefficient")]
        public double BulgeCoefficient
        {
            get { return m_bulgeCoefficient; }
            set { m_bulgeCoefficient = value; }
        }

        [SibDisplayName("BoundingFormStripeLength")]
        [SibCategory("Overridable")]
        public double StripeLength
        {
            get { return m_stripeLength; }
            set { m_stripeLength = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormSpaceLength")]
        public double SpaceLength
        {
            get { return m_spaceLength; }
            set { m_spaceLength = value; }
        }

        [SibDisplayName("BoundingFormLineWidth")]
        [SibCategory("Overridable")]
        public double LineWidth
        {
            get { return m_lineWidth; }
            set { m_lineWidth = value; }
        }

        [SibDisplayName("BoundingFormHatchStripeHeight")]
        [SibCategory("Overridable")]
        public double HatchStripeHeight
        {
            get { return m_hatchStripeHeight; }
            set { m_hatchStripeHeight = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormHatchStripeStep")]
        public double HatchStripeStep
        {
            get { return m_hatchStripeStep; }
            set { m_hatchStripeStep = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormHatchStripeAngle")]
        [System.ComponentModel.TypeConverter(typeof(DegreeConverter))]
        public double HatchStripeAngle
        {
            // HatchStripeAngle and GroundStripeAngle are the only properties here that go through
            // DegreeConverter; their default of 0 is the same in any angular unit.
            get { return m_hatchStripeAngle; }
            set { m_hatchStripeAngle = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormGroundStripeHeight")]
        public double GroundStripeHeight
        {
            get { return m_groundStripeHeight; }
            set { m_groundStripeHeight = value; }
        }

        [SibDisplayName("BoundingFormGroundStripeStep")]
        [SibCategory("Overridable")]
        public double GroundStripeStep
        {
            get { return m_groundStripeStep; }
            set { m_groundStripeStep = value; }
        }

        [SibCategory("Overridable")]
        [SibDisplayName("BoundingFormGroundStripeAngle")]
        [System.ComponentModel.TypeConverter(typeof(DegreeConverter))]
        public double GroundStripeAngle
        {
            get { return m_groundStripeAngle; }
            set { m_groundStripeAngle = value; }
        }
    }

    /// <summary>
    /// Inherits every default from BoundingFormStyle unchanged; it is marked ReadOnly(true) for
    /// component-model consumers, and the PredefinedStyle attribute carries its fixed GUID.
    /// </summary>
    [System.Serializable]
    [System.ComponentModel.ReadOnly(true)]
    [PredefinedStyle("FC571101-0DC7-4821-A212-067984EAC76E")]
    internal class PredefinedBoundingFormStyle : BoundingFormStyle {}
}
