namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта WeldAssembly
    /// </summary>
    public interface IWeldAssemblyStyle : ICommonStyle
    {
    }
}
