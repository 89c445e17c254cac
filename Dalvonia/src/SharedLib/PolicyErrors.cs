namespace DalvoniaSharedLib
{
    /// <summary>
    /// Outcome of comparing a new unattended request with the saved one.
    /// </summary>
    public enum PolicyErrors
    {
        None = 0,
        Success = 1,
        SettingsModified = 2,
        FiltersChanged = 3,
        DataChanged = 4
    }
}
