using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    /// <summary>
    /// Gets text members from ITextualLeader and StyleName from IMoniker; it adds how the text
    /// joins the main branch and where the line starts.
    /// </summary>
    public interface IStageLeader : IArrowLeader, IMoniker, ITextualLeader
    {
        /// <summary>
        /// Тип сопряжения текста с основной ветвью
        /// </summary>
        ContentAttachmentType ContentAttachment { get; set; }

        /// <summary>
        /// Плановая точка привязки начала переносной линии
        /// </summary>
        Point3d ConnectionPoint { get; set; }

        /// <summary>
        /// Показать границу первой строки переносной линии
        /// </summary>
        bool ShowFirstRowBoundary { get; set; }
    }
}
