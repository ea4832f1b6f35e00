namespace Telrarex.Entities
{
    /// <summary>
    /// Стиль объекта BasicInscription
    /// </summary>
    public interface IBasicInscriptionStyle : ICommonStyle
    {
    }
}
