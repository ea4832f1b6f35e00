namespace Telrarex.Entities
{
    /// <summary>
    /// Same member name as ITextualLeader.TextHeightSmall; included in INodalSecantLeaderStyle.
    /// </summary>
    public interface ITextualSecondarySubStyle
    {
        /// <summary>
        /// Масштаб вторичного (меньшего по высоте) текста
        /// </summary>
        double TextHeightSmall { get; set; }
    }
}
