using Autodesk.AutoCAD.DatabaseServices;

namespace Telrarex.Entities
{
    /// <summary>
    /// Same member as ITextualLeader.TextAlignment; included in INodalSecantLeaderStyle.
    /// </summary>
    public interface ITextualAlignedSubStyle
    {
        /// <summary>
        /// Тип выравнивания основного текста
        /// </summary>
        TextAlignmentType TextAlignment { get; set; }
    }
}
