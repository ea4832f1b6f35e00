namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта NodeMark
    /// </summary>
    public interface INodeMarkStyle : ICommonStyle, ITextualSubStyle, ITextualSecondarySubStyle
    {
    }
}
