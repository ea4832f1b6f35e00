namespace Telrarex.Entities
{
    /// <summary>
    /// Unlike ISimpleTextualLeader, the second text is called CommentText, not SecondaryText.
    /// </summary>
    public interface IRevisionMark : IMoniker, ITextualLeader
    {
        /// <summary>
        /// Текст "старшей" ручки выносного указателя
        /// </summary>
        string MainText { get; set; }

        /// <summary>
        /// Текст "младшей" ручки выносного указателя
        /// </summary>
        string CommentText { get; set; }
    }
}
