namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта CrestedLeader
    /// </summary>
    public interface ICrestedLeaderStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle, ITextualAlignedSubStyle, ILeaderArrowSubStyle
    {
    }
}
