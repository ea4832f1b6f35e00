namespace Telrarex.GripPoints
{
    /// <summary>
    /// A grip of an annotative entity.
    /// </summary>
    internal class TelrarexAnnoGripData : TelrarexGripData
    {
        /// <summary>
        /// The annotation scale that was active when the grip was created.
        /// </summary>
        public double AnnoScale
        {
            // Never set here; it stays zero until the creating entity assigns it.
            get;
            set;
        }
    }
}
