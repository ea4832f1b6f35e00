namespace Telrarex.Entities
{
    /// <summary>
    /// Base for drawing entities: EntityName and ReferenceToGOST are read-only, and only StyleName
    /// can be set.
    /// </summary>
    public interface IMoniker
    {
        /// <summary>
        /// Имя класса элемента
        /// </summary>
        string EntityName { get; }

        /// <summary>
        /// Точный пункт нормативного документа, на который ссылается данный элемент
        /// </summary>
        string ReferenceToGOST { get; }

        /// <summary>
        /// Имя стиля оформление, применённого к данному элементу
        /// </summary>
        string StyleName { get; set; }
    }
}
