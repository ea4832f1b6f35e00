using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    /// <summary>
    /// Shares member names with ILevelMarkOnPlanStyle (ShowPlusSign, TextStyleName, TextHeight);
    /// the style itself is referenced by name through IMoniker.StyleName.
    /// </summary>
    public interface ILevelMarkOnPlan : IMoniker
    {
        /// <summary>
        /// Численное значение отметки уровня
        /// </summary>
        double Value { get; set; }

        /// <summary>
        /// Показывать ли плюс перед (+) значением отметки уровня
        /// </summary>
        bool ShowPlusSign { get; set; }

        /// <summary>
        /// Точка вставки символа
        /// </summary>
        Point3d InsertionPoint { get; set; }

        /// <summary>
        /// Тип обрамления символа
        /// </summary>
        LevelMarkOnPlanBorderType BorderType { get; set; }

        /// <summary>
        /// Наименование стиля текста в чертеже
        /// </summary>
        string TextStyleName { get; set; }

        /// <summary>
        /// Высота основного (текущего) текста
        /// </summary>
        double TextHeight { get; set; }
    }
}
