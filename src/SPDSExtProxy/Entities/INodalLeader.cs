using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    /// <summary>
    /// The node outline is an ellipse; equal NodeXRadius and NodeYRadius give a circle.
    /// </summary>
    public interface INodalLeader : INodalTextualLeader
    {
        /// <summary>
        /// Координаты центра эллипса-окружности
        /// </summary>
        Point3d NodeCenter { get; set; }

        /// <summary>
        /// Длина радиуса по оси X
        /// </summary>
        double NodeXRadius { get; set; }

        /// <summary>
        /// Длина радиуса по оси Y
        /// </summary>
        double NodeYRadius { get; set; }
    }
}
