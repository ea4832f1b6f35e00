namespace Telrarex.Entities
{
    /// <summary>
    /// Style side of IWeldLeg; its LegLength has no range set here.
    /// </summary>
    public interface IWeldLegStyle : ICommonStyle
    {
        /// <summary>
        /// Высота катета углового сварного шва
        /// </summary>
        double LegLength { get; set; }
    }
}
