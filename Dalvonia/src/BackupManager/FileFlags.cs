/*
 * Packs a backed-up file's boolean flags into one long. Each true property sets its own bit from
 * FlagsNumbers, and Flags adds them up on every read, since only the booleans are stored.
 */
namespace Dalvonia.BackupManager
{
    /// <summary>
    /// The flags of a backed-up file, packed into one number (Flags) for its metadata and the
    /// online catalog.
    /// </summary>
    public class FileFlags
    {
        /// <summary>
        /// System.Flags marks these values as bits that combine. Each is a distinct power of two,
        /// so any set of them ORs to a number no other set gives.
        /// </summary>
        [System.Flags]
        public enum FlagsNumbers : long
        {
            None = 0,
            Encrypted = 1,
            Compressed = 2,
            Hybrid = 4,
            BlockLevel = 8,
            BlockSource = 16,
            RSync = 32,
            OCR = 64,
            ColdStorage = 128,
            Deleted = 256
        }

        public bool IsEncrypted { get; set; }
        public bool IsCompressed { get; set; }
        public bool IsHybrid { get; set; }
        public bool IsBlockLevel { get; set; }
        public bool IsBlockSource { get; set; }
        public bool IsRSync { get; set; }
        public bool IsOCR { get; set; }
        public bool IsColdStorage { get; set; }

        public long Flags
        {
            get
            {
                // Starting from None means a file with no property set gets Flags 0. For example,
                // IsEncrypted and IsCompressed give 1 | 2 = 3, and adding IsColdStorage gives 3 |
                // 128 = 131.
                FlagsNumbers eFlags = FlagsNumbers.None;
                if (IsEncrypted)
                {
                    eFlags |= FlagsNumbers.Encrypted;
                }
                if (IsCompressed)
                {
                    eFlags |= FlagsNumbers.Compressed;
                }
                if (IsHybrid)
                {
                    eFlags |= FlagsNumbers.Hybrid;
                }
                if (IsBlockLevel)
                {
                    eFlags |= FlagsNumbers.BlockLevel;
                }
                if (IsBlockSource)
                {
                    eFlags |= FlagsNumbers.BlockSource;
                }
                if (IsRSync)
                {
                    eFlags |= FlagsNumbers.RSync;
                }
                if (IsOCR)
                {
                    eFlags |= FlagsNumbers.OCR;
                }
                if (IsColdStorage)
                {
                    eFlags |= FlagsNumbers.ColdStorage;
                }
                return (long)eFlags;
            }
        }
    }
}
