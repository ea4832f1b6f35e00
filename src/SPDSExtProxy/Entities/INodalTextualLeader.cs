namespace Telrarex.Entities
{
    /// <summary>
    /// Adds node naming to ITextualLeader; shared by INodalLeader and INodalSecantLeader, so
    /// members here apply to both.
    /// </summary>
    public interface INodalTextualLeader : ITextualLeader
    {
        /// <summary>
        /// Обозначение узла (детали) элемента строительной конструкции
        /// </summary>
        string NodeName { get; set; }

        /// <summary>
        /// Обозначение листа строительного чертежа
        /// </summary>
        string SheetNumber { get; set; }

        /// <summary>
        /// Адрес узла или детали (раздел, лист), на котором узел расположен
        /// </summary>
        string NodeAddress { get; set; }
    }
}
