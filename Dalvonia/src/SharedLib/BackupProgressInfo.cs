namespace DalvoniaSharedLib
{
    /// <summary>
    /// How far an online action has got, as its progress event reports it.
    /// </summary>
    public class BackupProgressInfo
    {
        public long nFilesProcessed;
        public string sCurrentPath;
    }
}
