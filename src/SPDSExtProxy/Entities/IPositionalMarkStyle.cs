namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта PositionalMark
    /// </summary>
    public interface IPositionalMarkStyle : ICommonStyle, ITextualSubStyle
    {
    }
}
