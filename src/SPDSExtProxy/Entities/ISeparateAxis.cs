using Autodesk.AutoCAD.Geometry;

namespace Telrarex.Entities
{
    /// <summary>
    /// Holds three fixed axis label triples: a prefix, a name and a suffix, numbered 1 to 3.
    /// NumberOfMarkers is an int with no bound set here, so a value beyond three is not rejected by
    /// this interface. FirstPoint and SecondPoint give the secant, MarkerPoint places the marker,
    /// and HideMarker can suppress it.
    /// </summary>
    public interface ISeparateAxis : IMoniker, ITextualLeader
    {
        /// <summary>
        /// Число дополнительных меток осевой линии для отображения
        /// </summary>
        int NumberOfMarkers { get; set; }

        /// <summary>
        /// Префикс первой координаты оси (для отображения в служебном тексте)
        /// </summary>
        string AxisPrefix1 { get; set; }

        /// <summary>
        /// Текст линии первой оси в маркере (полная строка, с фиксированным числе знаков)
        /// </summary>
        string AxisName1 { get; set; }

        /// <summary>
        /// Суффикс первой координаты оси (для отображения в служебном тексте)
        /// </summary>
        string AxisSuffix1 { get; set; }

        /// <summary>
        /// Префикс второй координаты оси (для отображения в служебном тексте)
        /// </summary>
        string AxisPrefix2 { get; set; }

        /// <summary>
        /// Текст линии второй оси в маркере (полная строка, с фиксированным числе знаков)
        /// </summary>
        string AxisName2 { get; set; }

        /// <summary>
        /// Суффикс второй координаты оси (для отображения в служебном тексте)
        /// </summary>
        string AxisSuffix2 { get; set; }

        /// <summary>
        /// Префикс третьей координаты оси (для отображения в служебном тексте)
        /// </summary>
        string AxisPrefix3 { get; set; }

        /// <summary>
        /// Текст линии третьей оси в маркере (полная строка, с фиксированным числе знаков)
        /// </summary>
        string AxisName3 { get; set; }

        /// <summary>
        /// Суффикс третьей координаты оси (для отображения в служебном тексте)
        /// </summary>
        string AxisSuffix3 { get; set; }

        /// <summary>
        /// Признак для скрытия маркера
        /// </summary>
        bool HideMarker { get; set; }

        /// <summary>
        /// Первая основная точка секущей
        /// </summary>
        Point3d FirstPoint { get; set; }

        /// <summary>
        /// Вторая основная точка секущей
        /// </summary>
        Point3d SecondPoint { get; set; }

        /// <summary>
        /// Точка расположения маркера
        /// </summary>
        Point3d MarkerPoint { get; set; }
    }
}
