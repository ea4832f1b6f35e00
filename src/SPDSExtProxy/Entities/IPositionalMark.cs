namespace Telrarex.Entities
{
    /// <summary>
    /// The mark shape is chosen through MarkForm, and Circle is the zero default.
    /// </summary>
    public interface IPositionalMark : IMoniker, ITextualMark
    {
        /// <summary>
        /// Номер позиции в спецификации
        /// </summary>
        string NodeName { get; set; }

        /// <summary>
        /// Вариант графической презентации "носителя"
        /// </summary>
        PositionalMarkForm MarkForm { get; set; }
    }
}
