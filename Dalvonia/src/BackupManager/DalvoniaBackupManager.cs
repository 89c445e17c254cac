using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;
using Scanner;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Builds the list of files pending backup from the saved selection (the data XML) with the
    /// rules of DataXMLHandler, and pages that list for the pending-files view.
    /// </summary>
    public partial class DalvoniaBackupManager
    {
        /// <summary>
        /// The pending files in path order (ordinal); null until the list is built.
        /// </summary>
        public List<PendingViewItem> lstPendingFiles { get; private set; }

        /// <summary>
        /// The rules of the last build (extension groups, stream rules, sharing-violation rules).
        /// </summary>
        internal DataXMLHandler oDataXMLHandler { get; private set; }

        public DalvoniaBackupManager()
        {
            lstPendingFiles = null;
        }

        /// <summary>
        /// Reads the rules and scans every location of the selection; returns the number of
        /// pending files, or MergeRules' negative code when the rules cannot be merged.
        /// </summary>
        public int nBuildPendingList()
        {
            Settings oSettings = Settings.GetInstance();
            BackupList oBackupList = new BackupList();
            DataXMLHandler oHandler = new DataXMLHandler(oSettings._DalvoniaPaths.PolicyXMLPath, oBackupList);
            oHandler.vReadExtenstionsFromDataXML();
            oHandler.LoadSharingViolationRules();
            oHandler.vLoadStreamRules();
            oHandler.vFillSpecialRulesExtensions(oSettings._DalvoniaPaths.RulesXMLPath);
            oHandler.ReadOCRFilters();
            oHandler.vGenerateRulesFromDataXMl();
            oHandler.vReadAutoExcludeAndFiltersXMLz();
            int nLocations = oHandler.MergeRules();
            oDataXMLHandler = oHandler;
            if (nLocations < 0)
            {
                lstPendingFiles = new List<PendingViewItem>();
                return nLocations;
            }
            List<string> lstSingleFolders = lstGetSingleOnlyLocations(oSettings._DalvoniaPaths.DataXMLPath);
            foreach (SearchDir oSearchDir in oHandler.GetSearchDirs().Values)
            {
                oSearchDir.bIncludeSubFolders = !lstSingleFolders.Contains(oSearchDir.sLocation);
                oSearchDir.nScan();
            }
            lstPendingFiles = oBackupList.lstGetItems();
            return lstPendingFiles.Count;
        }

        /// <summary>
        /// The locations whose data XML items are all type="1" (single: a file, or a folder
        /// without its subfolders). DataXMLHandler's rules do not carry the type, so it is read
        /// here from the same file, with the same volume-path conversion.
        /// </summary>
        private static List<string> lstGetSingleOnlyLocations(string sDataXMLPath)
        {
            List<string> lstSingle = new List<string>();
            List<string> lstRecursive = new List<string>();
            if (!File.Exists(sDataXMLPath))
            {
                return lstSingle;
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sDataXMLPath);
            foreach (XmlNode xnItem in xDoc.SelectNodes("Data/Item"))
            {
                if (xnItem.Attributes["path"] == null)
                {
                    continue;
                }
                string sPath = xnItem.Attributes["path"].Value;
                if (VolumesPopulator.Instance().IsVolumePath(sPath))
                {
                    sPath = VolumesPopulator.Instance().GetPath(sPath);
                }
                bool bSingle = xnItem.Attributes["type"] != null && xnItem.Attributes["type"].Value == "1";
                List<string> lstTarget = bSingle ? lstSingle : lstRecursive;
                if (!lstTarget.Contains(sPath))
                {
                    lstTarget.Add(sPath);
                }
            }
            lstSingle.RemoveAll(sPath => lstRecursive.Contains(sPath));
            return lstSingle;
        }

        /// <summary>
        /// The paths of the pending files, building the list when it is not built yet.
        /// </summary>
        private List<string> lstPendingFilePaths()
        {
            if (lstPendingFiles == null)
            {
                nBuildPendingList();
            }
            List<string> lstPaths = new List<string>();
            foreach (PendingViewItem oItem in lstPendingFiles)
            {
                lstPaths.Add(oItem.Path);
            }
            return lstPaths;
        }

        /// <summary>
        /// The stream rules DataXMLHandler loaded for the last build.
        /// </summary>
        private Dictionary<FilesExtensionsTypes, FilesExtensions> dicLoadStreamRules()
        {
            if (oDataXMLHandler == null)
            {
                nBuildPendingList();
            }
            return oDataXMLHandler.DicStreamRulesExtensions;
        }

        /// <summary>
        /// One page of the pending files under sQuery (all of them for an empty query): the
        /// items from index nMarker on, at most nLimit of them (no limit when nLimit is 0 or
        /// less). nNextMarker is the index of the next item, or long.MaxValue when no more remain.
        /// </summary>
        public List<PendingViewItem> lstGetPendingFilesListWithMarker(string sQuery, long nMarker, int nLimit, out long nNextMarker, out bool bIsThereMore)
        {
            if (lstPendingFiles == null)
            {
                nBuildPendingList();
            }
            List<PendingViewItem> lstMatching = new List<PendingViewItem>();
            string sFolder = GlobalRuleObj.sNormalizePath(sQuery);
            string sPrefix = sFolder.EndsWith("/") || sFolder.EndsWith("\\") ? sFolder : sFolder + Path.DirectorySeparatorChar;
            foreach (PendingViewItem oItem in lstPendingFiles)
            {
                if (sFolder == "" || oItem.Path == sFolder || oItem.Path.StartsWith(sPrefix, StringComparison.Ordinal))
                {
                    lstMatching.Add(oItem);
                }
            }

            List<PendingViewItem> lstPage = new List<PendingViewItem>();
            long nIndex = nMarker < 0 ? 0 : nMarker;
            while (nIndex < lstMatching.Count && (nLimit <= 0 || lstPage.Count < nLimit))
            {
                lstPage.Add(lstMatching[(int)nIndex]);
                nIndex++;
            }
            bIsThereMore = nIndex < lstMatching.Count;
            nNextMarker = bIsThereMore ? nIndex : long.MaxValue;
            return lstPage;
        }
    }
}
