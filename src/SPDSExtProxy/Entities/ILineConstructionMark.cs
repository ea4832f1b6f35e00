/*
 * Combines IMoniker and ITextualLeader; declares no members of its own.
 */
namespace Telrarex.Entities
{
    public interface ILineConstructionMark : IMoniker, ITextualLeader
    {
    }
}
