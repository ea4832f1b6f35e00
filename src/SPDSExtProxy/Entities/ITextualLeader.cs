using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    /// <summary>
    /// Base for text leaders. It does not extend IMoniker, so types that need a style name add
    /// IMoniker themselves, as IRevisionMark, ISeparateAxis and IStageLeader do. ContentsRotation
    /// has no unit fixed here.
    /// </summary>
    public interface ITextualLeader
    {
        /// <summary>
        /// Наименование стиля текста в чертеже
        /// </summary>
        string TextStyleName { get; set; }

        /// <summary>
        /// Тип выравнивания основного текста
        /// </summary>
        TextAlignmentType TextAlignment { get; set; }

        /// <summary>
        /// Высота основного (текущего) текста
        /// </summary>
        double TextHeight { get; set; }

        /// <summary>
        /// Высота вторичного (меньшего по высоте) текста
        /// </summary>
        double TextHeightSmall { get; set; }

        /// <summary>
        /// Должна ли у текстового объекта быть видимой "фоновая маска"
        /// </summary>
        bool MaskBackground { get; set; }

        /// <summary>
        /// Угол поворота текстового блока
        /// </summary>
        double ContentsRotation { get; set; }

        /// <summary>
        /// Плановая точка расположения текстового блока
        /// </summary>
        Point3d ContentsPosition { get; set; }
    }
}
