using System;
using System.Collections.Generic;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The files a scan found for backup, each once, kept in path order (ordinal).
    /// </summary>
    public class BackupList
    {
        private SortedDictionary<string, PendingViewItem> dicItems = new SortedDictionary<string, PendingViewItem>(StringComparer.Ordinal);

        public int Count
        {
            get { return dicItems.Count; }
        }

        /// <summary>
        /// Adds the file unless it is already listed (two overlapping locations find it twice).
        /// </summary>
        public void vAddFile(string sPath)
        {
            if (!dicItems.ContainsKey(sPath))
            {
                dicItems.Add(sPath, new PendingViewItem(sPath));
            }
        }

        public List<PendingViewItem> lstGetItems()
        {
            return new List<PendingViewItem>(dicItems.Values);
        }
    }
}
