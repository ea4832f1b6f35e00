/*
 * Extends IMoniker alone and adds no members of its own.
 */
namespace Telrarex.Entities
{
    public interface IWeldAssembly : IMoniker
    {
    }
}
