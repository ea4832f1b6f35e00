namespace Telrarex.Entities
{
    public interface IWeldAssembly : IMoniker
    {
        /// <summary>
        /// Вид сварного соединения
        /// </summary>
        string WeldType { get; }

        /// <summary>
        /// Тип сварного шва
        /// </summary>
        string JointType { get; }

        /// <summary>
        /// Подготовка кромок
        /// </summary>
        string PreparationType { get; }

        /// <summary>
        /// Тип сварного узла
        /// </summary>
        WeldAssemblyType Type { get; set; }
    }
}
