namespace Telrarex.Entities
{
    public interface ILineConstructionMark : IMoniker, ITextualLeader
    {
        /// <summary>
        /// Основной текст выноски
        /// </summary>
        string MainText { get; set; }

        /// <summary>
        /// Вторичный текст выноски
        /// </summary>
        string SecondaryText { get; set; }

        /// <summary>
        /// Сдвиг текста по горизонтали относительно вертикальной выносной линии
        /// </summary>
        double HorizontalTextOffset { get; set; }
    }
}
