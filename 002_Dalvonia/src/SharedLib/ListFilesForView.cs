using System;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The online file listing of a machine's backup. Only its item type is here so far
    /// (InvisibleListPendingFiles declares a list of them); the listing itself comes with -listfiles.
    /// </summary>
    public class ListFilesForView
    {
        /// <summary>
        /// One backed-up file as the listing returns it.
        /// </summary>
        public class FileInfoItem
        {
            public string FilePath;
            public long FileSize;
            public DateTime modDate;
        }
    }
}
