namespace Telrarex.Entities
{
    /// <summary>
    /// Does not extend IMoniker, unlike IRevisionMark, so it has no StyleName.
    /// </summary>
    public interface ISimpleTextualLeader : ITextualLeader
    {
        /// <summary>
        /// Основной текст выноски
        /// </summary>
        string MainText { get; set; }

        /// <summary>
        /// Служебный текст выноски
        /// </summary>
        string SecondaryText { get; set; }
    }
}
