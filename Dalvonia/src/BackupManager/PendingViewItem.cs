namespace Dalvonia.BackupManager
{
    /// <summary>
    /// A file waiting to be backed up, as the pending list shows it.
    /// </summary>
    public class PendingViewItem
    {
        public string Path { get; private set; }

        public PendingViewItem(string sPath)
        {
            Path = sPath;
        }
    }
}
