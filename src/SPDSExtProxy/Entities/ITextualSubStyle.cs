namespace Telrarex.Entities
{
    /// <summary>
    /// Minimal text sub-style and the base of ISeparateAxisStyle and INodalSecantLeaderStyle.
    /// </summary>
    public interface ITextualSubStyle
    {
        /// <summary>
        /// Наименование стиля текста в чертеже
        /// </summary>
        string TextStyleName { get; set; }

        /// <summary>
        /// Масштаб основного (текущего) текста
        /// </summary>
        double TextHeight { get; set; }
    }
}
