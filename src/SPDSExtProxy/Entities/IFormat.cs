using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    public interface IFormat : IMoniker
    {
        /// <summary>
        /// Точка вставки формата (левый нижний угол внешней рамки)
        /// </summary>
        Point3d Origin { get; set; }

        /// <summary>
        /// Левый верхний угол внутренней рамки
        /// </summary>
        Point3d InnerTopLeft { get; }

        /// <summary>
        /// Левый нижний угол внутренней рамки
        /// </summary>
        Point3d InnerBottomLeft { get; }

        /// <summary>
        /// Правый верхний угол внутренней рамки
        /// </summary>
        Point3d InnerTopRight { get; }

        /// <summary>
        /// Правый нижний угол внутренней рамки
        /// </summary>
        Point3d InnerBottomRight { get; }

        /// <summary>
        /// Обозначение формата (A0...A5)
        /// </summary>
        FormatDesignation Designation { get; set; }

        /// <summary>
        /// Кратность формата
        /// </summary>
        int Multiplicity { get; set; }

        /// <summary>
        /// Ориентация формата
        /// </summary>
        FormatOrientation Orientation { get; set; }

        /// <summary>
        /// Увеличивается ли формат по короткой стороне
        /// </summary>
        bool ByShortSide { get; set; }

        /// <summary>
        /// Фамилия в графе "Копировал"
        /// </summary>
        string Surname { get; set; }

        /// <summary>
        /// Допустимые для обозначения формата кратности через ';'
        /// </summary>
        string GetValidMultiplicityString();

        /// <summary>
        /// Кратность по её номеру среди допустимых
        /// </summary>
        int GetMultiplicityByIndex(int index);
    }
}
