namespace Telrarex.Entities
{
    /// <summary>
    /// Style for ISeparateAxis; the text name and height come from ITextualSubStyle.
    /// </summary>
    public interface ISeparateAxisStyle : ICommonStyle, ITextualSubStyle
    {
        double MarkerRadius { get; set; }

        /// <summary>
        /// Отступ от точки привязанной к первоисточнику маркера
        /// </summary>
        double MarkerOffset { get; set; }
    }
}
