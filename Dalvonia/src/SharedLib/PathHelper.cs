using System;
using System.IO;

namespace DalvoniaSharedLib
{
    public static class PathHelper
    {
        /// <summary>
        /// Adds a trailing directory separator when the path has none.
        /// </summary>
        public static string AddBS(string sPath)
        {
            if (String.IsNullOrEmpty(sPath) || sPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || sPath.EndsWith("\\"))
            {
                return sPath;
            }
            return sPath + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The absolute path the file is stored under, e.g. "C:\Docs\a.txt" or "/home/u/a.txt",
        /// relative parts resolved against the current folder.
        /// </summary>
        public static string GetWindowsPhysicalPath(string sPath)
        {
            return Path.GetFullPath(sPath);
        }
    }
}
