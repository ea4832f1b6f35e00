namespace Telrarex.Entities
{
    /// <summary>
    /// Used by INodalSecantLeaderStyle; a single horizontal gap shared by all elements.
    /// </summary>
    public interface ITextualGapSubStyle
    {
        /// <summary>
        /// Расстояние между знаком и любым другим элементом
        /// </summary>
        double HorizontalTextGap { get; set; }
    }
}
