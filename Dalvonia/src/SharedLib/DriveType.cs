namespace DalvoniaSharedLib
{
    /// <summary>
    /// The kind of drive a file is on, numbered as Windows numbers drive types (and as
    /// System.IO.DriveType does).
    /// </summary>
    public enum DriveType
    {
        Unknown = 0,
        NoRootDirectory = 1,
        Removable = 2,
        Fixed = 3,
        Network = 4,
        CDRom = 5,
        Ram = 6
    }
}
