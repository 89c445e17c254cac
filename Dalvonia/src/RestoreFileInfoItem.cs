using System;
using Dalvonia.BackupManager;

namespace Dalvonia
{
    /// <summary>
    /// One file of a restore listing as the service described it, with where it will be restored.
    /// </summary>
    public class RestoreFileInfoItem
    {
        public string FilePath;
        public string DownloadURL;
        public DateTime ModDate;
        public DateTime BackupDate;
        public int FileAttributes;
        public ulong FileSizeCompressed;
        public ulong FileSizeFlat;
        public FileFlags.FlagsNumbers Flags;
        public bool bIsFolder;
        /// <summary>
        /// Where the file is restored to, set by RestoreWorkers.VerifyFileDownload.
        /// </summary>
        public string sTargetPath;
        /// <summary>
        /// The file's copy in the hybrid backup folder, when there is one.
        /// </summary>
        public string sHybridPath;

        public RestoreFileInfoItem(bool bFolder)
        {
            bIsFolder = bFolder;
        }

        public bool IsBlockFile
        {
            get { return (Flags & FileFlags.FlagsNumbers.BlockLevel) == FileFlags.FlagsNumbers.BlockLevel; }
        }

        public bool IsBlockSource
        {
            get { return (Flags & FileFlags.FlagsNumbers.BlockSource) == FileFlags.FlagsNumbers.BlockSource; }
        }
    }
}
