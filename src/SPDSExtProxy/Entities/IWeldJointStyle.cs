namespace Telrarex.Entities
{
    /// <summary>
    /// Style counterpart of IWeldJoint with the same members. In JointType, values 0 to 7 are the
    /// Angular variants and 8 to 15 the Butt ones, so a value of 8 or more means Butt. Crosses come
    /// as a large half height and a small full height, so compare twice LargeCrossHalfHeight with
    /// SmallCrossHeight.
    /// </summary>
    public interface IWeldJointStyle : ICommonStyle
    {
        /// <summary>
        /// Высота "малых" штрихов сварного соединения (простые и угловые)
        /// </summary>
        double SmallStripeHeight { get; set; }

        /// <summary>
        /// Половина высоты "больших" штрихов сварного соединения
        /// </summary>
        double LargeStripeHalfHeight { get; set; }

        /// <summary>
        /// Шаг для простого тип сварного соединения, или
        /// расстояние между малыми штрихами для угловых (тавровых-нахлесточных) типов
        /// </summary>
        double StripeStep { get; set; }

        /// <summary>
        /// Длина угловой серии
        /// </summary>
        double AngularSeriesLength { get; set; }

        /// <summary>
        /// Длина стыковой серии
        /// </summary>
        double ButtSeriesLength { get; set; }

        /// <summary>
        /// Длина простой серии
        /// </summary>
        double SeriesLength { get; set; }

        /// <summary>
        /// Длина пробелов в наборе серий
        /// </summary>
        double SpaceLength { get; set; }

        /// <summary>
        /// Интервал серий в прерывистом сварном соединении
        /// </summary>
        double SeriesInterval { get; set; }

        /// <summary>
        /// Половина высоты крестика для крестообразного соединения "большой"
        /// </summary>
        double LargeCrossHalfHeight { get; set; }

        /// <summary>
        /// Шаг для крестообразного соединения "большой"
        /// </summary>
        double LargeCrossStep { get; set; }

        /// <summary>
        /// Высота крестика для крестообразного соединения "малый"
        /// </summary>
        double SmallCrossHeight { get; set; }

        /// <summary>
        /// Шаг для крестообразного соединения "малый"
        /// </summary>
        double SmallCrossStep { get; set; }

        /// <summary>
        /// Тип штриховки (сплошная или набор серий) и
        /// направления "видимой штриховки в сварном соединении"
        /// </summary>
        WeldJointType JointType { get; set; }
    }
}
