using System.IO;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// A file handed to the backup plug-in with what the manager knows about it beyond its path:
    /// the snapshot path to read it from, a custom staged extension, block-level flags and a cost
    /// that replaces its length.
    /// </summary>
    public class CompressorFileInfo
    {
        /// <summary>
        /// The path the file is backed up under (names, sizes and metadata come from it).
        /// </summary>
        public string sOriginalFilePath;
        public FileInfo SourceFileInfo;
        /// <summary>
        /// Where the data is read from, e.g. a snapshot; empty reads SourceFileInfo in place.
        /// </summary>
        public string sVolumeSource;
        public string sCustomExtension;
        public bool bIsBlockLevel;
        public bool bIsBlockLevelRSync;
        public bool bIsBlockSource;
        public bool bUseThisFileCost;
        public long nFileCost;
    }
}
