namespace Telrarex.Entities
{
    /// <summary>
    /// Текстовая выноска, у которой может быть несколько линий выноски или ни одной
    /// </summary>
    public interface IMultiLeader : IMoniker, ISimpleTextualLeader
    {
    }
}
