namespace Telrarex.Entities
{
    /// <summary>
    /// Visual representation of part on drawings
    /// </summary>
    public enum PositionalMarkForm
    {
        /// <summary>
        /// Круг
        /// </summary>
        Circle = 0,
        
        /// <summary>
        /// Квадрат
        /// </summary>
        Square,
        
        /// <summary>
        /// Ромб
        /// </summary>
        Rhombus
    }
}
