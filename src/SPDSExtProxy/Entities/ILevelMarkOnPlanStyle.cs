namespace Telrarex.Entities
{
    /// <summary>
    /// Style counterpart of ILevelMarkOnPlan, with its own gap and marker radius.
    /// </summary>
    public interface ILevelMarkOnPlanStyle : ICommonStyle
    {
        /// <summary>
        /// Отступ для символа
        /// </summary>
        double Gap { get; set; }

        /// <summary>
        /// Высота основного текста
        /// </summary>
        double TextHeight { get; set; }

        /// <summary>
        /// Наименование стиля текста в чертеже
        /// </summary>
        string TextStyleName { get; set; }
        
        /// <summary>
        /// Радиус маркера
        /// </summary>
        double MarkerRadius { get; set; }

        /// <summary>
        /// Вариант десятичного разделителя
        /// </summary>
        string DecimalSeparator { get; set; }

        /// <summary>
        /// Whether a plus sign precedes the level value; matches ILevelMarkOnPlan.ShowPlusSign.
        /// </summary>
        bool ShowPlusSign { get; set; }
    }
}
