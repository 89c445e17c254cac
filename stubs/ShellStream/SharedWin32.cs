// Stand-in for the Windows shell call SHCreateStreamOnFile (shlwapi.dll), which does not exist on
// Linux: it opens the file with the access and sharing that grfMode asks for and hands it back as
// a managed IStream (ShellFileStream) instead of a COM one.

using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The Windows calls the client makes.
    /// </summary>
    public static class SharedWin32
    {
        private const uint STGM_WRITE = 0x1;
        private const uint STGM_READWRITE = 0x2;
        private const uint STGM_SHARE_EXCLUSIVE = 0x10;
        private const uint STGM_SHARE_DENY_WRITE = 0x20;
        private const uint STGM_SHARE_DENY_READ = 0x30;
        private const uint STGM_SHARE_MODE_MASK = 0x70;

        /// <summary>
        /// Opens an existing file as a stream: grfMode 32 (STGM_SHARE_DENY_WRITE with read access)
        /// reads it while other processes may read but not write. Opening failures throw as
        /// FileStream throws them (FileNotFoundException, UnauthorizedAccessException, IOException).
        /// </summary>
        public static void SHCreateStreamOnFile(string sFile, uint grfMode, ref IStream oStream)
        {
            FileAccess eAccess = FileAccess.Read;
            if ((grfMode & STGM_READWRITE) != 0)
            {
                eAccess = FileAccess.ReadWrite;
            }
            else if ((grfMode & STGM_WRITE) != 0)
            {
                eAccess = FileAccess.Write;
            }
            FileShare eShare;
            switch (grfMode & STGM_SHARE_MODE_MASK)
            {
                case STGM_SHARE_EXCLUSIVE:
                    eShare = FileShare.None;
                    break;
                case STGM_SHARE_DENY_WRITE:
                    eShare = FileShare.Read;
                    break;
                case STGM_SHARE_DENY_READ:
                    eShare = FileShare.Write;
                    break;
                default:
                    eShare = FileShare.ReadWrite;
                    break;
            }
            oStream = new ShellFileStream(new FileStream(sFile, FileMode.Open, eAccess, eShare));
        }
    }
}
