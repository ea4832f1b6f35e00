namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта StageLeader
    /// </summary>
    public interface IStageLeaderStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle, ITextualAlignedSubStyle, ILeaderArrowSubStyle
    {
    }
}
