/*
 * Stores the four global dimensions of a breaking style, zigzag length and width, wave ratio and
 * overhang, with defaults of 5, 10, 10 and 3 and no range check on any setter; a read-only
 * predefined subclass carries a fixed GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [SibClassName("Breaking")]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    internal class BreakingStyle : Style, IBreakingStyle
    {
        private double zigzagLength = 5;
        private double zigzagWidth = 10;
        /// <summary>
        /// WaveRatio shares the default 10 with ZigzagWidth, but they are separate fields, so
        /// editing one leaves the other unchanged.
        /// </summary>
        private double waveRatio = 10;
        private double overhang = 3;

        [SibDisplayName("ZigzagLength")]
        [SibCategory("Global")]
        public double ZigzagLength
        {
            get { return zigzagLength; }
            set { zigzagLength = value; }
        }

        [SibDisplayName("ZigzagWidth")]
        [SibCategory("Global")]
        public double ZigzagWidth
        {
            get { return zigzagWidth; }
            set { zigzagWidth = value; }
        }

        [SibDisplayName("WaveRatio")]
        [SibCategory("Global")]
        public double WaveRatio
        {
            get { return waveRatio; }
            set { waveRatio = value; }
        }

        [SibDisplayName("Overhang")]
        [SibCategory("Global")]
        public double Overhang
        {
            get { return overhang; }
            set { overhang = value; }
        }
    }

    [System.Serializable]
    [System.ComponentModel.ReadOnly(true)]
    [PredefinedStyle("293626D6-9C49-48cd-93B5-B0AB6A6D168E")]
    internal class PredefinedBreakingStyle : BreakingStyle { }
}
