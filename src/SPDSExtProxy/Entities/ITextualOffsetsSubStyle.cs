namespace Telrarex.Entities
{
    /// <summary>
    /// Offsets are plain doubles; this interface sets no sign or range on them.
    /// </summary>
    public interface ITextualOffsetsSubStyle
    {
        /// <summary>
        /// Смещение по горизонтали для основного и служебного текста
        /// </summary>
        double HorizontalTextOffset { get; set; }

        /// <summary>
        /// Смещение по вертикали для основного текста
        /// </summary>
        double VerticalTextOffset { get; set; }
    }
}
