/*
 * Adapts a COM IStream to the .NET Stream contract for reading and seeking only. Read, Seek and
 * Length call the IStream through unmanaged buffers that receive its out values, and Position is
 * built on Seek. Every call first checks that the wrapped stream is still held, and Dispose drops
 * it, so any use after disposal throws ObjectDisposedException.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Reads a COM IStream (for example the shell's stream on a file) as a read-only, seekable
    /// Stream. Closing it releases the IStream.
    /// </summary>
    public class ComStreamWrapper : Stream
    {
        /// <summary>
        /// These values match the IStream seek origins; STATFLAG_NONAME asks Stat not to return the
        /// element name, so no name string has to be freed.
        /// </summary>
        private const int STREAM_SEEK_SET = 0;
        private const int STREAM_SEEK_CUR = 1;
        private const int STREAM_SEEK_END = 2;
        private const int STATFLAG_NONAME = 1;

        private IStream oComStream;

        public ComStreamWrapper(IStream oStream)
        {
            if (oStream == null)
            {
                throw new ArgumentNullException("oStream");
            }
            oComStream = oStream;
        }

        public override bool CanRead
        {
            // After Dispose clears oComStream, CanRead and CanSeek turn false.
            get { return oComStream != null; }
        }

        public override bool CanSeek
        {
            get { return oComStream != null; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get
            {
                vCheckOpen();
                System.Runtime.InteropServices.ComTypes.STATSTG oStat;
                oComStream.Stat(out oStat, STATFLAG_NONAME);
                return oStat.cbSize;
            }
        }

        public override long Position
        {
            get { return Seek(0, SeekOrigin.Current); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override int Read(byte[] arrBuffer, int nOffset, int nCount)
        {
            vCheckOpen();
            if (arrBuffer == null)
            {
                throw new ArgumentNullException("arrBuffer");
            }
            if (nOffset < 0 || nCount < 0 || nOffset + nCount > arrBuffer.Length)
            {
                throw new ArgumentOutOfRangeException("nCount");
            }
            if (nCount == 0)
            {
                return 0;
            }
            // IStream.Read always fills from the start of the array it is given.
            byte[] arrTarget = nOffset == 0 ? arrBuffer : new byte[nCount];
            // The IStream writes the byte count through this pointer. It is zeroed first so that a
            // stream leaving it untouched reads as 0 bytes, and the finally block frees it on
            // every path.
            IntPtr pRead = Marshal.AllocHGlobal(sizeof(int));
            try
            {
                Marshal.WriteInt32(pRead, 0);
                oComStream.Read(arrTarget, nCount, pRead);
                int nRead = Marshal.ReadInt32(pRead);
                if (nOffset != 0 && nRead > 0)
                {
                    // Only the bytes actually read are copied: with nOffset 10, nCount 100 and 40
                    // bytes read, a 100-byte temporary array is filled and its bytes 0-39 land at
                    // arrBuffer[10..49].
                    Buffer.BlockCopy(arrTarget, 0, arrBuffer, nOffset, nRead);
                }
                return nRead;
            }
            finally
            {
                Marshal.FreeHGlobal(pRead);
            }
        }

        public override long Seek(long lOffset, SeekOrigin eOrigin)
        {
            vCheckOpen();
            // Maps SeekOrigin onto the IStream origin codes; the new absolute position comes back
            // through pPosition.
            int nOrigin = eOrigin == SeekOrigin.Begin ? STREAM_SEEK_SET : (eOrigin == SeekOrigin.Current ? STREAM_SEEK_CUR : STREAM_SEEK_END);
            IntPtr pPosition = Marshal.AllocHGlobal(sizeof(long));
            try
            {
                Marshal.WriteInt64(pPosition, 0);
                oComStream.Seek(lOffset, nOrigin, pPosition);
                return Marshal.ReadInt64(pPosition);
            }
            finally
            {
                Marshal.FreeHGlobal(pPosition);
            }
        }

        /// <summary>
        /// Nothing is buffered or written, so Flush has nothing to do.
        /// </summary>
        public override void Flush()
        {
        }

        public override void SetLength(long lValue)
        {
            throw new NotSupportedException("The stream is read-only.");
        }

        public override void Write(byte[] arrBuffer, int nOffset, int nCount)
        {
            throw new NotSupportedException("The stream is read-only.");
        }

        protected override void Dispose(bool bDisposing)
        {
            if (oComStream != null)
            {
                if (Marshal.IsComObject(oComStream))
                {
                    Marshal.ReleaseComObject(oComStream);
                }
                else if (oComStream is IDisposable)
                {
                    ((IDisposable)oComStream).Dispose();
                }
                // Clearing the field makes a second Dispose a no-op and makes later calls fail in
                // vCheckOpen.
                oComStream = null;
            }
            base.Dispose(bDisposing);
        }

        private void vCheckOpen()
        {
            if (oComStream == null)
            {
                throw new ObjectDisposedException("ComStreamWrapper");
            }
        }
    }
}
