using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.RestoreManager;
using DalvoniaSharedLib;

namespace Dalvonia
{
    /// <summary>
    /// One restore job: the source machines and the folders and files to restore from each, the
    /// job's options, and the restore list that the listing fills, keyed by path hash. When the
    /// listing completes the list is written into the snapshot database.
    /// </summary>
    public class RestoreWorkers
    {
        public enum DateRangeOptions
        {
            BackupDate = 0,
            ModificationDate = 1
        }

        /// <summary>
        /// A folder or file to restore, with an optional replacement name for a file.
        /// </summary>
        public class RestoreItem
        {
            public string Path { get; set; }
            public bool Folder { get; set; }
            public string AlternativeName { get; set; }
        }

        public class RestoreMachineItemInfo
        {
            public MachineInfo.FlagsNumbers MachineFlags;
            public string ColdJobID = "";
            public List<RestoreItem> Items = new List<RestoreItem>();
        }

        /// <summary>
        /// The two halves of a block-level file: its base version and its block file.
        /// </summary>
        public class DeltaItem
        {
            public RestoreFileInfoItem BlockSourceItem;
            public RestoreFileInfoItem BLockItem;
            public bool HasBlockItem;
        }

        public bool bIsColdStorageRestore;
        public bool bRestoreDeletedFiles;
        public bool IsVersionRestore;
        public bool EnableDateRange;
        public DateRangeOptions DateRangeOption;
        public DateTime DateRangeStart = DateTime.MinValue;
        public DateTime DateRangeEnd = DateTime.MinValue;
        public ulong nTotalCopySize;
        public ulong nTotalDownloadSize;
        public Dictionary<string, string> sColdStorageJobIDs = new Dictionary<string, string>();
        public string sRestoreFolder;
        public Dictionary<string, RestoreMachineItemInfo> dicSourceMachines = new Dictionary<string, RestoreMachineItemInfo>();
        public DalvoniaErrorCodes eListingResult = DalvoniaErrorCodes.GeneralError;

        private readonly MachineInfo oMachineInfo;
        private readonly object oListsLock = new object();
        private readonly Dictionary<ulong, RestoreFileInfoItem> dicRestoreList = new Dictionary<ulong, RestoreFileInfoItem>();
        private readonly Dictionary<ulong, DeltaItem> dicDeltaList = new Dictionary<ulong, DeltaItem>();

        public RestoreWorkers(MachineInfo oInfo)
        {
            oMachineInfo = oInfo;
        }

        public MachineInfo GetMachineInfo()
        {
            return oMachineInfo;
        }

        /// <summary>
        /// Builds a job from a request: root/restore with attributes folder (the restore folder),
        /// cold_storage, restore_deleted, version_restore, date_range, date_option (0 backup date,
        /// 1 modification date), date_from and date_to (FILETIME, UTC); a machine element per
        /// source machine (guid, flags, cold_job) holding item elements (path, folder, name).
        /// Flags are on for the text "1".
        /// </summary>
        public static RestoreWorkers oParseRequest(string sRequest, MachineInfo oInfo)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sRequest);
            XmlElement xeRestore = (XmlElement)xDoc.SelectSingleNode("root/restore");
            if (xeRestore == null || String.IsNullOrEmpty(xeRestore.GetAttribute("folder")))
            {
                throw new Exception("No restore folder specified");
            }
            RestoreWorkers oWorker = new RestoreWorkers(oInfo);
            oWorker.sRestoreFolder = xeRestore.GetAttribute("folder");
            oWorker.bIsColdStorageRestore = xeRestore.GetAttribute("cold_storage") == "1";
            oWorker.bRestoreDeletedFiles = xeRestore.GetAttribute("restore_deleted") == "1";
            oWorker.IsVersionRestore = xeRestore.GetAttribute("version_restore") == "1";
            oWorker.EnableDateRange = xeRestore.GetAttribute("date_range") == "1";
            oWorker.DateRangeOption = xeRestore.GetAttribute("date_option") == "1" ? DateRangeOptions.ModificationDate : DateRangeOptions.BackupDate;
            if (oWorker.EnableDateRange)
            {
                oWorker.DateRangeStart = DateTime.FromFileTimeUtc(Convert.ToInt64(xeRestore.GetAttribute("date_from"))).ToLocalTime();
                oWorker.DateRangeEnd = DateTime.FromFileTimeUtc(Convert.ToInt64(xeRestore.GetAttribute("date_to"))).ToLocalTime();
            }
            foreach (XmlElement xeMachine in xeRestore.SelectNodes("machine"))
            {
                RestoreMachineItemInfo oMachine = new RestoreMachineItemInfo();
                oMachine.MachineFlags = (MachineInfo.FlagsNumbers)Convert.ToInt32(xeMachine.GetAttribute("flags") == "" ? "0" : xeMachine.GetAttribute("flags"));
                oMachine.ColdJobID = xeMachine.GetAttribute("cold_job");
                foreach (XmlElement xeItem in xeMachine.SelectNodes("item"))
                {
                    oMachine.Items.Add(new RestoreItem
                    {
                        Path = xeItem.GetAttribute("path"),
                        Folder = xeItem.GetAttribute("folder") == "1",
                        AlternativeName = xeItem.GetAttribute("name")
                    });
                }
                oWorker.dicSourceMachines[xeMachine.GetAttribute("guid")] = oMachine;
            }
            return oWorker;
        }

        /// <summary>
        /// Lists every item of every source machine through the service and, when the listing
        /// completes, writes the restore list into the snapshot database.
        /// </summary>
        public DalvoniaErrorCodes ePopulate(string sSnapshotDBPath)
        {
            ListVersionsForDownload oLister = new ListVersionsForDownload();
            oLister.SetSettings(Settings.GetInstance());
            oLister.eventDownloadListFilesProgress += delegate (long nTotal) { };
            oLister.eventDownloadListFilesError += delegate (DalvoniaErrorCodes eCode) { eListingResult = eCode; };
            oLister.eventDownloadListFilesComplete += delegate (DalvoniaErrorCodes eCode, RestoreWorkers oWorker)
            {
                eListingResult = eCode;
                if (eCode == DalvoniaErrorCodes.ERR_SUCCESS && !bWriteSnapshot(sSnapshotDBPath))
                {
                    eListingResult = DalvoniaErrorCodes.FileSystemError;
                }
            };
            oLister.GetVersionsList(oMachineInfo, dicSourceMachines, this);
            return eListingResult;
        }

        /// <summary>
        /// Writes the restore list into the snapshot database, one row a file keyed by its hash.
        /// </summary>
        public bool bWriteSnapshot(string sSnapshotDBPath)
        {
            MiniDBManager oDB = new MiniDBManager(sSnapshotDBPath);
            if (!oDB.CreateDB() || !oDB.ConnectDB())
            {
                return false;
            }
            bool bResult = oDB.BeginTransaction() && oDB.InitInsert();
            if (bResult)
            {
                foreach (KeyValuePair<ulong, RestoreFileInfoItem> kvItem in lstGetRestoreList())
                {
                    bResult &= oDB.InsertInDB(new MiniDBManager.DBItem
                    {
                        Hash = kvItem.Key.ToString(),
                        ModDate = kvItem.Value.ModDate,
                        Size = kvItem.Value.FileSizeFlat,
                        Path = kvItem.Value.FilePath,
                        Flags = (long)kvItem.Value.Flags
                    });
                }
                oDB.DeInitInsert();
                bResult &= oDB.EndTransaction();
            }
            oDB.DisconnectDB();
            return bResult;
        }

        public List<KeyValuePair<ulong, RestoreFileInfoItem>> lstGetRestoreList()
        {
            lock (oListsLock)
            {
                List<KeyValuePair<ulong, RestoreFileInfoItem>> lstItems = new List<KeyValuePair<ulong, RestoreFileInfoItem>>(dicRestoreList);
                lstItems.Sort(delegate (KeyValuePair<ulong, RestoreFileInfoItem> a, KeyValuePair<ulong, RestoreFileInfoItem> b)
                {
                    return String.CompareOrdinal(a.Value.FilePath, b.Value.FilePath);
                });
                return lstItems;
            }
        }

        /// <summary>
        /// The queued item with this hash, or an empty item (no FilePath) when none is queued.
        /// </summary>
        public RestoreFileInfoItem GetItemInRestoreListByID(ulong nID)
        {
            lock (oListsLock)
            {
                RestoreFileInfoItem oItem;
                return dicRestoreList.TryGetValue(nID, out oItem) ? oItem : new RestoreFileInfoItem(false);
            }
        }

        /// <param name="bUpdate">whether an item already queued under the hash is replaced</param>
        public void AddOrUpdateItemInRestoreList(ulong nID, RestoreFileInfoItem oItem, bool bUpdate)
        {
            lock (oListsLock)
            {
                if (bUpdate || !dicRestoreList.ContainsKey(nID))
                {
                    dicRestoreList[nID] = oItem;
                }
            }
        }

        public DeltaItem GetItemFromDeltaListByID(ulong nID)
        {
            lock (oListsLock)
            {
                DeltaItem oItem;
                return dicDeltaList.TryGetValue(nID, out oItem) ? oItem : null;
            }
        }

        public void AddOrUpdateItemInDeltaList(ulong nID, DeltaItem oItem, bool bUpdate)
        {
            lock (oListsLock)
            {
                if (bUpdate || !dicDeltaList.ContainsKey(nID))
                {
                    dicDeltaList[nID] = oItem;
                }
            }
        }

        /// <summary>
        /// The item's path below a folder: drive colon and leading separators dropped, in this
        /// system's separators.
        /// </summary>
        private static string sRelativePath(RestoreFileInfoItem oItem)
        {
            return oItem.FilePath.Replace('\\', '/').Replace(":", "").TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The item's place under the restore folder, its path kept below the folder. Success
        /// when the file must come from the service; FileAlreadyRestored when an identical file
        /// (same size and modification time) is already there.
        /// </summary>
        public DalvoniaErrorCodes VerifyFileDownload(ref RestoreFileInfoItem oItem, bool bOverwrite)
        {
            oItem.sTargetPath = Path.Combine(sRestoreFolder, sRelativePath(oItem));
            FileInfo fiTarget = new FileInfo(oItem.sTargetPath);
            if (!bOverwrite && fiTarget.Exists && (ulong)fiTarget.Length == oItem.FileSizeFlat && fiTarget.LastWriteTime == oItem.ModDate)
            {
                return DalvoniaErrorCodes.FileAlreadyRestored;
            }
            return DalvoniaErrorCodes.ERR_SUCCESS;
        }

        /// <summary>
        /// With hybrid backup on, a copy of the file in the hybrid backup folder (same size) is
        /// restored from there: the answer is then FileAlreadyRestored, as the service need not
        /// send it. Otherwise success.
        /// </summary>
        public DalvoniaErrorCodes VerifyHybridLocation(ref RestoreFileInfoItem oItem)
        {
            Configurations oConfig = Settings.GetInstance()._Configurations;
            if (!oConfig.EnbaleHybridBackup || String.IsNullOrEmpty(oConfig.HybridBackupFolder))
            {
                return DalvoniaErrorCodes.ERR_SUCCESS;
            }
            FileInfo fiHybrid = new FileInfo(Path.Combine(oConfig.HybridBackupFolder, sRelativePath(oItem)));
            if (fiHybrid.Exists && (ulong)fiHybrid.Length == oItem.FileSizeFlat)
            {
                oItem.sHybridPath = fiHybrid.FullName;
                return DalvoniaErrorCodes.FileAlreadyRestored;
            }
            return DalvoniaErrorCodes.ERR_SUCCESS;
        }
    }
}
