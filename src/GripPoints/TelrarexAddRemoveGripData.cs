namespace Telrarex.GripPoints
{
    /// <summary>
    /// A grip that adds a leader line.
    /// </summary>
    internal class TelrarexAddRemoveGripData : TelrarexGripData
    {
    }
}
