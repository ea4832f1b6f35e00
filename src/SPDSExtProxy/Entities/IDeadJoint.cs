/*
 * Combines IMoniker, ITextualLeader and IArrowLeader; declares no members of its own.
 */
namespace Telrarex.Entities
{
    public interface IDeadJoint : IMoniker, ITextualLeader, IArrowLeader
    {
    }
}
