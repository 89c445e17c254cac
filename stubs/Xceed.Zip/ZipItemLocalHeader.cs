// Stand-in for the commercial Xceed Real-Time Zip for .NET library: it offers the small part of
// that library's API the project uses and lets SharpZipLib do the actual zip work.

using Xceed.Compression;

namespace Xceed.Zip.ReaderWriter
{
    /// <summary>
    /// Describes one entry that ZipWriter.WriteItemLocalHeader starts: its name, how it is
    /// compressed and, when EncryptionPassword is neither null nor empty, how it is encrypted.
    /// </summary>
    public class ZipItemLocalHeader
    {
        private string sFileName;
        private CompressionLevel eCompressionLevel = CompressionLevel.Normal;
        private CompressionMethod eCompressionMethod = CompressionMethod.Deflated;
        private EncryptionMethod eEncryptionMethod = EncryptionMethod.Compatible;
        private string sEncryptionPassword;

        public string FileName
        {
            get { return sFileName; }
            set { sFileName = value; }
        }

        public CompressionLevel CompressionLevel
        {
            get { return eCompressionLevel; }
            set { eCompressionLevel = value; }
        }

        public CompressionMethod CompressionMethod
        {
            get { return eCompressionMethod; }
            set { eCompressionMethod = value; }
        }

        public EncryptionMethod EncryptionMethod
        {
            get { return eEncryptionMethod; }
            set { eEncryptionMethod = value; }
        }

        public string EncryptionPassword
        {
            get { return sEncryptionPassword; }
            set { sEncryptionPassword = value; }
        }
    }
}
