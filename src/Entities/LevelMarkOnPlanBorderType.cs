namespace Telrarex.Entities
{
    /// <summary>
    /// Варианты изображения обрамления для символа отметки уровня на плане этажа
    /// </summary>
    public enum LevelMarkOnPlanBorderType
    {
        /// <summary>
        /// Символ не обрамлен
        /// </summary>
        None = 0,

        /// <summary>
        /// Символ является одним подчеркиванием
        /// </summary>
        Underline = 1,

        /// <summary>
        /// Символ обрамлен жирной прямоугольной рамкой
        /// </summary>
        Box = 2
    }
}
