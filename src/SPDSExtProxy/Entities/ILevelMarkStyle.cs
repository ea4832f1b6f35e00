namespace Telrarex.Entities
{
    /// <summary>
    /// Style for level marks with a leader. Unlike ILevelMarkOnPlanStyle it has a second, smaller
    /// text height and arrow dimensions, and all sizes are plain doubles with no range set here.
    /// </summary>
    public interface ILevelMarkStyle : ICommonStyle
    {
        /// <summary>
        /// Масштаб основного (текущего) текста
        /// </summary>
        double TextHeight { get; set; }
        
        /// <summary>
        /// Наименование стиля текста в чертеже
        /// </summary>
        string TextStyleName { get; set; }
        
        /// <summary>
        /// Масштаб вторичного (меньшего по высоте) текста
        /// </summary>
        double TextHeightSmall { get; set; }

        /// <summary>
        /// Расстояние между линией выноски и текстовой конструкцией
        /// </summary>
        double TextElevation { get; set; }

        /// <summary>
        /// Переход от горизонтального "плеча" выноски к указывающей стрелке
        /// </summary>
        double TextIndent { get; set; }

        /// <summary>
        /// Длина первого сегмента для прокладки в случае конфликта линий выноски
        /// </summary>
        double ContinueLeg { get; set; }

        /// <summary>
        /// Минимальное превышение указываемого узла над горизонтальным "плечом" линии выноски
        /// </summary>
        double MinLegElevation { get; set; }

        /// <summary>
        /// Смещение базовой линии строки текста
        /// </summary>
        double ContinueBaseLine { get; set; }

        /// <summary>
        /// Ширина указывающей стрелки
        /// </summary>
        double ArrowWidth { get; set; }

        /// <summary>
        /// Высота указывающей стрелки
        /// </summary>
        double ArrowSize { get; set; }


        /// <summary>
        /// Whether a plus sign is printed before the level value, the same member as in
        /// ILevelMarkOnPlanStyle.
        /// </summary>
        bool ShowPlusSign { get; set; }

        /// <summary>
        /// Вариант десятичного разделителя
        /// </summary>
        string DecimalSeparator { get; set; }
    }
}
