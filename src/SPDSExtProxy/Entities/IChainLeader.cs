/*
 * Combines IMoniker, IMultiLeader and IArrowLeader; declares no members of its own.
 */
namespace Telrarex.Entities
{
    public interface IChainLeader : IMoniker, IMultiLeader, IArrowLeader
    {
    }
}
