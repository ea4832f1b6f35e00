namespace Telrarex.Entities
{
    /// <summary>
    /// Шаг изменения угла для блока выносного указателя относительно линии выноски
    /// </summary>
    public enum RevisionMarkAngularStep
    {
        None = 0,
        /// <summary>
        /// Values are 180 divided by the step, not degrees: Deg15 = 180 / 15 = 12, Deg90 = 180 / 90
        /// = 2.
        /// </summary>
        Deg15 = 12,
        Deg30 = 6,
        Deg45 = 4,
        Deg90 = 2
    }
}
