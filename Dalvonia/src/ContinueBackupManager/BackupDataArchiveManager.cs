using System;
using System.IO;
using System.Net;
using Dalvonia.CommonTypes;
using DalvoniaSharedLib;
using ICSharpCode.SharpZipLib.Zip;

namespace Dalvonia.ContinueBackupManager
{
    /// <summary>
    /// Brings a machine's backed-up client data into this client: downloads the data archive (a
    /// zip) at BackupDataURL, unpacks it into the data folder and saves MachineInfo as this
    /// machine's, then has the settings read again from the unpacked files.
    /// </summary>
    public class BackupDataArchiveManager
    {
        public string BackupDataURL { get; set; }
        public MachineInfo MachineInfo { get; set; }

        private volatile bool bAbortRequested;
        private bool bAborted;

        /// <summary>
        /// Asks a running RestoreData to stop before its next file.
        /// </summary>
        public void Abort()
        {
            bAbortRequested = true;
        }

        /// <summary>
        /// Whether the last RestoreData stopped because of Abort.
        /// </summary>
        public bool OperationAborted()
        {
            return bAborted;
        }

        /// <summary>
        /// False when the archive could not be downloaded or unpacked, holds an entry that would
        /// land outside the data folder, or the restore was aborted.
        /// </summary>
        public bool RestoreData()
        {
            bAborted = false;
            if (MachineInfo == null || String.IsNullOrEmpty(BackupDataURL))
            {
                return false;
            }
            string sDataFolder = Path.GetFullPath(Settings.GetInstance().sDataFolder);
            string sArchive = Path.GetTempFileName();
            try
            {
                using (WebClient oClient = new WebClient())
                {
                    oClient.DownloadFile(BackupDataURL, sArchive);
                }
                if (!bExtract(sArchive, sDataFolder))
                {
                    return false;
                }
                MachineInfo.vSaveMachineInfoToDisk();
                // The unpacked configuration replaces what was read before.
                Settings.SetDataPath(sDataFolder);
                return true;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Restoring the backup data archive from " + BackupDataURL + " failed", ex);
                return false;
            }
            finally
            {
                File.Delete(sArchive);
            }
        }

        private bool bExtract(string sArchive, string sDataFolder)
        {
            string sRoot = sDataFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipFile oZip = new ZipFile(sArchive))
            {
                foreach (ZipEntry oEntry in oZip)
                {
                    if (bAbortRequested)
                    {
                        bAborted = true;
                        return false;
                    }
                    string sTarget = Path.GetFullPath(Path.Combine(sDataFolder, oEntry.Name.Replace('\\', '/')));
                    if (!sTarget.StartsWith(sRoot, StringComparison.Ordinal) && sTarget + Path.DirectorySeparatorChar != sRoot)
                    {
                        CoreStaticMembers.ologger.LogError("Backup data archive entry outside the data folder: " + oEntry.Name);
                        return false;
                    }
                    if (oEntry.IsDirectory)
                    {
                        Directory.CreateDirectory(sTarget);
                        continue;
                    }
                    if (!oEntry.IsFile)
                    {
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
                    using (Stream oIn = oZip.GetInputStream(oEntry))
                    using (FileStream oOut = File.Create(sTarget))
                    {
                        oIn.CopyTo(oOut);
                    }
                }
            }
            return true;
        }
    }
}
