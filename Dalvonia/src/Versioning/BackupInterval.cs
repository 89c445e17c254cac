namespace Dalvonia.Versioning
{
    /// <summary>
    /// How often a file of a special rule gets a new version: nInterval units of enumIntervalDesc.
    /// </summary>
    public class BackupInterval
    {
        public int nInterval;
        public IntervalDescription enumIntervalDesc;
    }
}
