namespace Telrarex.Entities
{
    /// <summary>
    /// Text name, height, offsets, alignment, small height and gap come from the sub-style
    /// interfaces; only the line and indent members are declared here.
    /// </summary>
    public interface INodalSecantLeaderStyle : ICommonStyle, ITextualSubStyle,
        ITextualOffsetsSubStyle, ITextualAlignedSubStyle, ITextualSecondarySubStyle, ITextualGapSubStyle
    {
        /// <summary>
        /// Длина отрезка выносной линии, для прокладки за границу линии трассы
        /// </summary>
        double LineOutdent { get; set; }

        /// <summary>
        /// Длина горизонтального "плеча" линии выноски
        /// </summary>
        double LineLength { get; set; }

        /// <summary>
        /// Толщина линии секущей
        /// </summary>
        double LineThickness { get; set; }

        /// <summary>
        /// Расстояние от точки расположения текстового блока до стрелки
        /// </summary>
        double TextLocationIndent { get; set; }
    }
}
