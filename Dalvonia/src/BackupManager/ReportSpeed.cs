namespace Dalvonia.BackupManager
{
    /// <summary>
    /// A backup plug-in's copy speed for the file it is working on, in bytes a second.
    /// </summary>
    public delegate void ReportSpeed(string sFilePath, double dBytesPerSecond);
}
