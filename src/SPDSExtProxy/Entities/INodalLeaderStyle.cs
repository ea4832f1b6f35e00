namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта NodalLeader
    /// </summary>
    public interface INodalLeaderStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle, ITextualAlignedSubStyle, ITextualSecondarySubStyle, ITextualGapSubStyle
    {
    }
}
