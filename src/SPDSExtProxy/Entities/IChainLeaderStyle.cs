namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта ChainLeader
    /// </summary>
    public interface IChainLeaderStyle : ICommonStyle, ITextualSubStyle, ITextualOffsetsSubStyle, ITextualAlignedSubStyle, ILeaderArrowSubStyle
    {
    }
}
