namespace BririRo
{
    /// <summary>
    /// A staged file as the online service catalogs it: where the staged copy is, its path online,
    /// sizes, hash, dates, attributes and flags. The backup plug-in fills it with the file's
    /// metadata.
    /// </summary>
    public class OnlineFile
    {
        public string FileSource { get; set; }
        public string FileDestination { get; set; }
        public string CallBackPath { get; set; }
        public string FileHash { get; set; }
        public long FileSize { get; set; }
        public long FileUnCompressedSize { get; set; }
        public long FileCost { get; set; }
        public long FileModifcationDate { get; set; }
        public long FileCreationDate { get; set; }
        public uint FilesAttributes { get; set; }
        public long FileFlags { get; set; }
        public bool IsSystemFile { get; set; }
        public bool IsDalvoniaDataArchive { get; set; }
        public string MachineKey { get; set; }
    }
}
