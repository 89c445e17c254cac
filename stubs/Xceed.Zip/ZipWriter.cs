// Stand-in for the commercial Xceed Real-Time Zip for .NET library: it offers the small part of
// that library's API the project uses and lets SharpZipLib's ZipOutputStream do the actual work.
// SharpZipLib takes the password as a string, so DefaultPasswordTextEncoding is only kept for the
// API's sake: the password string is handed over as is.

using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xceed.Compression;

namespace Xceed.Zip.ReaderWriter
{
    /// <summary>
    /// Writes a zip into a stream entry by entry: WriteItemLocalHeader starts an entry,
    /// WriteItemData adds its data, CloseZipFile finishes the zip. The underlying stream is left
    /// open (and flushed) by CloseZipFile so the caller can go on using it.
    /// </summary>
    public class ZipWriter
    {
        private readonly Stream oBaseStream;
        private readonly ZipOutputStream oZipStream;
        private Encoding oPasswordEncoding = Encoding.UTF8;
        private bool bEntryOpen;
        private bool bClosed;

        public ZipWriter(Stream stream, bool leaveOpen)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            // The base stream is always left open: the caller seeks it after CloseZipFile.
            oBaseStream = stream;
            oZipStream = new ZipOutputStream(stream);
            oZipStream.IsStreamOwner = false;
        }

        public Encoding DefaultPasswordTextEncoding
        {
            get { return oPasswordEncoding; }
            set { oPasswordEncoding = value; }
        }

        public void WriteItemLocalHeader(ZipItemLocalHeader header)
        {
            if (header == null)
            {
                throw new ArgumentNullException("header");
            }
            if (bClosed)
            {
                throw new InvalidOperationException("The zip file is already closed.");
            }

            if (bEntryOpen)
            {
                oZipStream.CloseEntry();
                bEntryOpen = false;
            }

            ZipEntry oEntry = new ZipEntry(header.FileName);
            oEntry.DateTime = DateTime.Now;
            oEntry.CompressionMethod = header.CompressionMethod == Xceed.Compression.CompressionMethod.Stored
                ? ICSharpCode.SharpZipLib.Zip.CompressionMethod.Stored
                : ICSharpCode.SharpZipLib.Zip.CompressionMethod.Deflated;

            oZipStream.SetLevel(DeflaterLevel(header.CompressionLevel));

            if (string.IsNullOrEmpty(header.EncryptionPassword))
            {
                oZipStream.Password = null;
            }
            else
            {
                oZipStream.Password = header.EncryptionPassword;
                oEntry.AESKeySize = AesKeySize(header.EncryptionMethod);
            }

            oZipStream.PutNextEntry(oEntry);
            bEntryOpen = true;
        }

        public void WriteItemData(byte[] buffer, int offset, int count)
        {
            if (!bEntryOpen)
            {
                throw new InvalidOperationException("No item is open: call WriteItemLocalHeader first.");
            }

            oZipStream.Write(buffer, offset, count);
        }

        public void CloseZipFile()
        {
            if (bClosed)
            {
                return;
            }

            if (bEntryOpen)
            {
                oZipStream.CloseEntry();
                bEntryOpen = false;
            }

            oZipStream.Finish();
            oZipStream.Flush();
            oBaseStream.Flush();
            bClosed = true;
        }

        private static int DeflaterLevel(CompressionLevel eLevel)
        {
            switch (eLevel)
            {
                case CompressionLevel.None:
                    return 0;
                case CompressionLevel.Lowest:
                    return 1;
                case CompressionLevel.Highest:
                    return 9;
                default:
                    return 6;
            }
        }

        private static int AesKeySize(EncryptionMethod eMethod)
        {
            switch (eMethod)
            {
                case EncryptionMethod.Aes128:
                    return 128;
                case EncryptionMethod.Aes192:
                    return 192;
                case EncryptionMethod.Aes256:
                    return 256;
                default:
                    // Classic zip encryption: no AES key size.
                    return 0;
            }
        }
    }
}
