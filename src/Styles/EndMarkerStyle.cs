/*
 * Holds two pairs of end marker sizes, one for the start and one for the end, each pair defaulting
 * to 3.0 and 3.5 with unchecked setters; a read-only predefined subclass carries a fixed GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [SibClassName("EndMarker")]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    internal class EndMarkerStyle : Style, IEndMarkerStyle
    {
        private double aStart = 3.0;
        private double bStart = 3.50;
        private double aEnd = 3.0;
        private double bEnd = 3.50;

        /// <summary>
        /// A1 and B1 read and write the start pair, A2 and B2 the end pair; unlike the other
        /// styles, these properties carry no display-name attribute.
        /// </summary>
        [SibCategory("Overridable")]
        public double A1
        {
            get { return aStart; }
            set { aStart = value; }
        }

        [SibCategory("Overridable")]
        public double B1
        {
            get { return bStart; }
            set { bStart = value; }
        }

        [SibCategory("Overridable")]
        public double A2
        {
            get { return aEnd; }
            set { aEnd = value; }
        }

        [SibCategory("Overridable")]
        public double B2
        {
            get { return bEnd; }
            set { bEnd = value; }
        }
    }

    [System.Serializable]
    [System.ComponentModel.ReadOnly(true)]
    [PredefinedStyle("88C3E62E-D3B6-4849-9CD4-37529CC75665")]
    internal class PredefinedEndMarkerStyle : EndMarkerStyle { }
}
