namespace Telrarex.Entities
{
    /// <summary>
    /// Варианты отображения "маркера" линий "симметрии" символа уровня
    /// </summary>
    public enum LevelMarkMarkerDir
    {
        /// <summary>
        /// "Маркер" показывается над линией выноски символа уровня
        /// </summary>
        Up = 0,
        
        /// <summary>
        /// "Маркер" показывается под линией выноски символа уровня
        /// </summary>
        Down
    }
}
