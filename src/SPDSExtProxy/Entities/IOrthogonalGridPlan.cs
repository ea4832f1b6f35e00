using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    /// <summary>
    /// Grid of axis lines on a plan; the text style and the dimension style are both referenced by
    /// drawing name strings, not ids.
    /// </summary>
    public interface IOrthogonalGridPlan : IMoniker
    {
        /// <summary>
        /// Плановые координаты точки вставки осевых линий
        /// </summary>
        Point3d InsertionPoint { get; set; }

        /// <summary>
        /// Наименование стиля текста в чертеже
        /// </summary>
        string TextStyleName { get; set; }

        /// <summary>
        /// Высота текстовых меток осевых линий
        /// </summary>
        double TextHeight { get; set; }

        /// <summary>
        /// Наименование стиля размера в чертеже
        /// </summary>
        string DimensionsStyleName { get; set; }
    }
}
