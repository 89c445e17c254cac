using System;
using System.Collections.Generic;
using System.IO;
using Dalvonia.BackupManager;
using Dalvonia.CommonTypes;

namespace Scanner
{
    /// <summary>
    /// One location of the selection (a folder or a file) with the extensions its rules include
    /// (none listed = all) and exclude. Scanning adds the files that pass those lists and the
    /// shared ScanOptions to the backup list.
    /// </summary>
    public class SearchDir
    {
        private List<string> lstIncludedExtensions = new List<string>();
        private List<string> lstExcludedExtensions = new List<string>();
        private BackupList m_pBackupList;

        public string sLocation { get; private set; }
        public bool isBackupAndOCR { get; set; }
        public ScanOptions oScanOption { get; set; }
        /// <summary>
        /// Whether subfolders of a folder location are scanned too (default true).
        /// </summary>
        public bool bIncludeSubFolders { get; set; }

        public SearchDir(string sSearchLocation, BackupList oBackupList)
        {
            sLocation = sSearchLocation;
            m_pBackupList = oBackupList;
            bIncludeSubFolders = true;
        }

        private static void vAddTo(List<string> lstTarget, List<string> lstExtensions)
        {
            foreach (string sExtension in lstExtensions)
            {
                string sNormalized = DalvoniaSharedLib.RuleItem.sNormalizeExtension(sExtension);
                if (sNormalized != "" && !lstTarget.Contains(sNormalized))
                {
                    lstTarget.Add(sNormalized);
                }
            }
        }

        public void AddExcludedExtensions(ref List<string> lstExtensions)
        {
            vAddTo(lstExcludedExtensions, lstExtensions);
        }

        public void AddIncludedExtensions(ref List<string> lstExtensions)
        {
            vAddTo(lstIncludedExtensions, lstExtensions);
        }

        public bool HasIncludedExtensions()
        {
            return lstIncludedExtensions.Count > 0;
        }

        public void RemoveIncludedExtensions()
        {
            lstIncludedExtensions.Clear();
        }

        /// <summary>
        /// Whether a file name passes the extension lists: not excluded, and included when an
        /// include list exists.
        /// </summary>
        public bool bExtensionPasses(string sFileName)
        {
            string sExtension = Path.GetExtension(sFileName).TrimStart('.').ToLower();
            if (lstExcludedExtensions.Contains(sExtension))
            {
                return false;
            }
            return lstIncludedExtensions.Count == 0 || lstIncludedExtensions.Contains(sExtension);
        }

        /// <summary>
        /// Scans the location into the backup list; returns the number of files added. A missing
        /// location adds none; a folder that cannot be read is logged and skipped.
        /// </summary>
        public int nScan()
        {
            int nBefore = m_pBackupList.Count;
            if (File.Exists(sLocation))
            {
                FileInfo fiFile = new FileInfo(sLocation);
                if (oScanOption == null || oScanOption.bIsAllowedFolder(fiFile.DirectoryName))
                {
                    vConsiderFile(fiFile);
                }
            }
            else if (Directory.Exists(sLocation))
            {
                vScanFolder(new DirectoryInfo(sLocation));
            }
            return m_pBackupList.Count - nBefore;
        }

        private void vScanFolder(DirectoryInfo diFolder)
        {
            if (oScanOption != null && !oScanOption.bIsAllowedFolder(diFolder.FullName))
            {
                return;
            }
            try
            {
                foreach (FileInfo fiFile in diFolder.GetFiles())
                {
                    vConsiderFile(fiFile);
                }
                if (!bIncludeSubFolders)
                {
                    return;
                }
                foreach (DirectoryInfo diSub in diFolder.GetDirectories())
                {
                    // Linked folders are not followed, so a link back up the tree cannot loop.
                    if ((diSub.Attributes & FileAttributes.ReparsePoint) == 0)
                    {
                        vScanFolder(diSub);
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("SearchDir --- cannot scan " + diFolder.FullName + " ::: " + ex.Message,
                    GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Error);
            }
        }

        private void vConsiderFile(FileInfo fiFile)
        {
            if (!bExtensionPasses(fiFile.Name))
            {
                return;
            }
            if (oScanOption != null && oScanOption.bIsExcludedFile(fiFile))
            {
                return;
            }
            m_pBackupList.vAddFile(fiFile.FullName);
        }
    }
}
