using System;

namespace Telrarex.Entities
{
    /// <summary>
    /// SeparateAxisStyleId is read-only and links to the separate-axis style by Guid, while the
    /// dimension style is held by name. Offsets, steps and minimum spacing have no range enforced
    /// by this interface.
    /// </summary>
    public interface IOrthogonalGridPlanStyle : ICommonStyle
    {
        /// <summary>
        /// Угол поворота для блоков маркеров осевых линий
        /// </summary>
        double Cog { get; set; }

        /// <summary>
        /// Смещение размерной линии с осевой линии
        /// </summary>
        double DimensionOffset { get; set; }

        /// <summary>
        /// Шаг расставлявния размерных линий
        /// </summary>
        double DimensionStep { get; set; }

        /// <summary>
        /// Смещение осевой линии за последнюю размерную (для изломов траектории)
        /// </summary>
        double FractureOffset { get; set; }

        /// <summary>
        /// Минимальное расстояние между осевыми линиями
        /// </summary>
        double MinAxesStep { get; set; }

        /// <summary>
        /// Идентификатор стиля выносных осей
        /// </summary>
        Guid SeparateAxisStyleId { get; }

        /// <summary>
        /// Наименование стиля размера в чертеже
        /// </summary>
        string DimensionsStyleName { get; set; }
    }
}
