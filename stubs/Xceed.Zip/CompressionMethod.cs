// Stand-in for the commercial Xceed Real-Time Zip for .NET library: it offers the small part of
// that library's API the project uses and lets SharpZipLib do the actual compression.

namespace Xceed.Compression
{
    /// <summary>
    /// How an entry's data is stored in the zip: as is, or deflated.
    /// </summary>
    public enum CompressionMethod
    {
        Stored,
        Deflated
    }
}
