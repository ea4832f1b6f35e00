namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта RevisionMark
    /// </summary>
    public interface IRevisionMarkStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle, ITextualSecondarySubStyle
    {
    }
}
