// Stand-in for the commercial Xceed Real-Time Zip for .NET library: it offers the small part of
// that library's API the project uses and lets SharpZipLib do the actual compression.

namespace Xceed.Compression
{
    /// <summary>
    /// How hard to compress; ZipWriter maps None, Lowest, Normal and Highest to the Deflater
    /// levels 0, 1, 6 and 9.
    /// </summary>
    public enum CompressionLevel
    {
        None,
        Lowest,
        Normal,
        Highest
    }
}
