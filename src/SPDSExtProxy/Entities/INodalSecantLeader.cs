namespace Telrarex.Entities
{
    /// <summary>
    /// Sibling of INodalLeader; it adds a secant line type, not ellipse geometry.
    /// </summary>
    public interface INodalSecantLeader : INodalTextualLeader
    {
        /// <summary>
        /// Тип линии секущей
        /// </summary>
        NodalSecantLeaderDashType DashType { get; set; }
    }
}
