using System;
using System.IO;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// What the client knows of the machine's drives.
    /// </summary>
    public static class LocalDrivesEnumHandler
    {
        /// <summary>
        /// The type of the drive that holds sPath: the drive (mount) with the longest root the path
        /// starts with, else the drive of its path root; Unknown when neither answers.
        /// </summary>
        public static DriveType ForceGetDriveType(string sPath)
        {
            try
            {
                string sFullPath = Path.GetFullPath(sPath);
                DriveInfo oBest = null;
                foreach (DriveInfo oDrive in DriveInfo.GetDrives())
                {
                    string sRoot = oDrive.RootDirectory.FullName;
                    bool bHolds = sFullPath.StartsWith(sRoot.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        || String.Equals(sFullPath, sRoot, StringComparison.OrdinalIgnoreCase);
                    if (bHolds && (oBest == null || sRoot.Length > oBest.RootDirectory.FullName.Length))
                    {
                        oBest = oDrive;
                    }
                }
                if (oBest == null)
                {
                    oBest = new DriveInfo(Path.GetPathRoot(sFullPath));
                }
                return (DriveType)(int)oBest.DriveType;
            }
            catch (Exception)
            {
                return DriveType.Unknown;
            }
        }
    }
}
