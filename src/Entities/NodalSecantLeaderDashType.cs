/*
 * Secant line type for nodal secant leaders: solid or discrete.
 */
namespace Telrarex.Entities
{
    public enum NodalSecantLeaderDashType
    {
        Solid = 0,
        Discrete
    }
}
