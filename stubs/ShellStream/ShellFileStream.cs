// Stand-in for the COM stream object the Windows shell returns from SHCreateStreamOnFile: a managed
// IStream over a FileStream, so the client's ComStreamWrapper reads it as it would read the shell's.

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// A managed, read-only IStream over an open file: Read, Seek and Stat work on the file (Commit
    /// has nothing to write); writing, range locking, Clone, CopyTo and Revert are not offered
    /// (E_NOTIMPL). Dispose closes the file.
    /// </summary>
    public class ShellFileStream : IStream, IDisposable
    {
        private const int STGTY_STREAM = 2;
        private const int E_NOTIMPL = unchecked((int)0x80004001);

        private readonly FileStream oFile;

        public ShellFileStream(FileStream oFileStream)
        {
            oFile = oFileStream;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int nTotal = 0;
            while (nTotal < cb)
            {
                int nRead = oFile.Read(pv, nTotal, cb - nTotal);
                if (nRead <= 0)
                {
                    break;
                }
                nTotal += nRead;
            }
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, nTotal);
            }
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            throw new COMException("The stream is read-only", E_NOTIMPL);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            long lPosition = oFile.Seek(dlibMove, (SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, lPosition);
            }
        }

        public void SetSize(long libNewSize)
        {
            throw new COMException("The stream is read-only", E_NOTIMPL);
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = STGTY_STREAM;
            pstatstg.cbSize = oFile.Length;
            // STATFLAG_NONAME (1) asks for no name.
            pstatstg.pwcsName = (grfStatFlag & 1) != 0 ? null : Path.GetFileName(oFile.Name);
        }

        public void Commit(int grfCommitFlags)
        {
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new COMException("CopyTo is not supported", E_NOTIMPL);
        }

        public void Revert()
        {
            throw new COMException("Revert is not supported", E_NOTIMPL);
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new COMException("LockRegion is not supported", E_NOTIMPL);
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new COMException("UnlockRegion is not supported", E_NOTIMPL);
        }

        public void Clone(out IStream ppstm)
        {
            throw new COMException("Clone is not supported", E_NOTIMPL);
        }

        public void Dispose()
        {
            oFile.Dispose();
        }
    }
}
