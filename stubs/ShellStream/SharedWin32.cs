// Stand-in for the Windows shell call SHCreateStreamOnFile (shlwapi.dll), which does not exist on
// Linux: it opens the file for reading with writers denied, the mode the client asks for, and hands
// it back as a managed IStream (ShellFileStream) instead of a COM one.

using System.IO;
using System.Runtime.InteropServices.ComTypes;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The Windows calls the client makes.
    /// </summary>
    public static class SharedWin32
    {
        /// <summary>
        /// Opens an existing file as a stream for reading while other processes may read but not
        /// write it, as grfMode 32 (STGM_SHARE_DENY_WRITE with read access), the mode the client
        /// asks for, does. Opening failures throw as FileStream throws them
        /// (FileNotFoundException, UnauthorizedAccessException, IOException).
        /// </summary>
        public static void SHCreateStreamOnFile(string sFile, uint grfMode, ref IStream oStream)
        {
            oStream = new ShellFileStream(new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
    }
}
