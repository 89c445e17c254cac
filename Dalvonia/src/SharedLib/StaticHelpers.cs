using System;
using System.IO;

namespace DalvoniaSharedLib
{
    public static class StaticHelpers
    {
        /// <summary>
        /// True when a raw copy is complete: both files exist and have the same length.
        /// </summary>
        public static bool VerifyNormalCopyResult(string sSourcePath, string sDestinationPath)
        {
            try
            {
                FileInfo fiSource = new FileInfo(sSourcePath);
                FileInfo fiDestination = new FileInfo(sDestinationPath);
                return fiSource.Exists && fiDestination.Exists && fiSource.Length == fiDestination.Length;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
