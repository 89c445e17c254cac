namespace Dalvonia.Versioning
{
    /// <summary>
    /// The unit of a backup interval.
    /// </summary>
    public enum IntervalDescription
    {
        Minutes,
        Hours
    }
}
