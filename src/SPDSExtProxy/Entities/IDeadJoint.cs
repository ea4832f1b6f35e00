namespace Telrarex.Entities
{
    public interface IDeadJoint : IMoniker, ITextualLeader, IArrowLeader
    {
        /// <summary>
        /// Общее количество швов
        /// </summary>
        string TotalNumber { get; set; }

        /// <summary>
        /// Номер (индекс) шва
        /// </summary>
        string Index { get; set; }

        /// <summary>
        /// Категория контроля шва
        /// </summary>
        string ControlCategory { get; set; }

        /// <summary>
        /// Стандарт на тип и конструктивные элементы шва
        /// </summary>
        string Standard { get; set; }

        /// <summary>
        /// Условное обозначение шва
        /// </summary>
        string Designation { get; set; }

        /// <summary>
        /// Тип шва
        /// </summary>
        string Type { get; set; }

        /// <summary>
        /// Катет шва
        /// </summary>
        string Leg { get; set; }

        /// <summary>
        /// Первый размер шва
        /// </summary>
        string Size1 { get; set; }

        /// <summary>
        /// Второй размер шва
        /// </summary>
        string Size2 { get; set; }

        /// <summary>
        /// Технические требования
        /// </summary>
        string TechnicalRequirements { get; set; }

        /// <summary>
        /// Шов по замкнутой линии
        /// </summary>
        bool AllAround { get; set; }

        /// <summary>
        /// Шов выполняется при монтаже
        /// </summary>
        bool FieldWeld { get; set; }

        /// <summary>
        /// Знак между размерами шва
        /// </summary>
        WeldSizeSymbol SizeSymbol { get; set; }

        /// <summary>
        /// Вспомогательный знак шва
        /// </summary>
        WeldSecondarySymbol SecondarySymbol { get; set; }

        /// <summary>
        /// Второй вспомогательный знак шва (под основной линией)
        /// </summary>
        WeldSecondarySymbol SecondarySymbol2 { get; set; }
    }
}
