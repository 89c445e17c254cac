using System;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// One backed-up version of a file.
    /// </summary>
    public class RestoreVersionInfo
    {
        public long VersionNumber { get; set; }
        public long FileSize { get; set; }
        public DateTime ModificationDate { get; set; }
    }
}
