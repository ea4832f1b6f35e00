namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта PositionalLeader
    /// </summary>
    public interface IPositionalLeaderStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle, ITextualAlignedSubStyle, ILeaderArrowSubStyle
    {
    }
}
