/*
 * Stores a single overridable leg length for weld leg styles, default 5 and unchecked, with a
 * read-only predefined subclass carrying a fixed GUID.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    [SibClassName("WeldLeg")]
    internal class WeldLegStyle : Style, IWeldLegStyle
    {
        private double _legLength = 5;

        [SibDisplayName("S_WeldLegLength")]
        [SibCategory("Overridable")]
        public double LegLength
        {
            get { return _legLength; }
            set { _legLength = value; }
        }
    }


    /// <summary>
    /// Adds no members, so the predefined style starts with the base leg length of 5.
    /// </summary>
    [System.Serializable]
    [PredefinedStyle("23E107FB-CC4F-4fc7-B840-737D7BC5ADF6")]
    [System.ComponentModel.ReadOnly(true)]
    internal class PredefinedWeldLegStyle : WeldLegStyle { }
}
