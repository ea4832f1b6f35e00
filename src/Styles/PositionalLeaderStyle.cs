/*
 * Positional leader style reuses the aligned text and arrowhead settings unchanged, adding no
 * members.
 */
using Telrarex.Entities;
using Telrarex.UI;

namespace Telrarex.Styles
{
    [System.Serializable]
    [SibClassName("PositionalLeader")]
    [System.ComponentModel.TypeConverter(typeof(PropertiesSubgroupConverter))]
    internal class PositionalLeaderStyle : TextualAlignedArrowCommonStyle, IPositionalLeaderStyle { }
}
