namespace Dalvonia.BackupManager
{
    /// <summary>
    /// How far a backup plug-in is with a file: dDone out of nTotal (the plug-in reports percent of
    /// 100).
    /// </summary>
    public delegate void ReportProgress(string sFilePath, double dDone, int nTotal);
}
