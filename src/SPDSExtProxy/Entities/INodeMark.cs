namespace Telrarex.Entities
{
    /// <summary>
    /// Its sheet member is SheetName, while INodalTextualLeader uses SheetNumber for the sheet
    /// designation.
    /// </summary>
    public interface INodeMark : IMoniker, ITextualMark
    {
        /// <summary>
        /// Обозначение узла или детали
        /// </summary>
        string NodeName { get; set; }

        /// <summary>
        /// Номер листа строительного чертежа
        /// </summary>
        string SheetName { get; set; }

        /// <summary>
        /// Масштаб вторичного (служебного) текста
        /// </summary>
        double TextHeightSmall { get; set; }
    }
}
