namespace Telrarex.Entities
{
    /// <summary>
    /// Entity side of IWeldLegStyle; both hold a single value, LegLength.
    /// </summary>
    public interface IWeldLeg : IMoniker
    {
        /// <summary>
        /// Высота катета углового сварного шва
        /// </summary>
        double LegLength { get; set; }
    }
}
