using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    /// <summary>
    /// Shared by INodeMark and IPositionalMark. A mark is located by MarkPosition and its carrier
    /// is sized by MarkSize, while each sub-interface adds its own name text.
    /// </summary>
    public interface ITextualMark
    {
        /// <summary>
        /// Наименование стиля текста в чертеже
        /// </summary>
        string TextStyleName { get; set; }

        /// <summary>
        /// Масштаб основного (текущего) текста
        /// </summary>
        double TextHeight { get; set; }
        
        /// <summary>
        /// Должна ли у текстового объекта быть видимой "фоновая маска"
        /// </summary>
        bool MaskBackground { get; set; }

        /// <summary>
        /// Плановая точка расположения метки
        /// </summary>
        Point3d MarkPosition { get; set; }
        
        /// <summary>
        /// Размер "носителя" метки
        /// </summary>
        double MarkSize { get; set; }
    }
}
