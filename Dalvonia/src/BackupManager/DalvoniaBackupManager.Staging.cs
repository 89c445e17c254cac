using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Backup staging: the manager creates the FileCompressor plug-in, gives it its settings and the
    /// stream rules, hands it each pending file and prints each file's outcome as the plug-in
    /// reports it. Files are staged into the backup cache folder with their .gsxml metadata.
    /// </summary>
    public partial class DalvoniaBackupManager
    {
        private IBackupPlugin oBackupPlugin;
        private int nFilesStaged;
        private double dCurrentFileProgress;

        /// <summary>
        /// Stages the pending files with the stream rules and prints a total; 0 when every pending
        /// file was staged, 1 otherwise.
        /// </summary>
        public int nRunBackup()
        {
            List<string> lstFiles = lstPendingFilePaths();
            int nStaged = nStageFiles(lstFiles, dicLoadStreamRules());
            if (nStaged < 0)
            {
                Console.WriteLine("backup not run: the backup plug-in refused its settings");
                return 1;
            }
            Console.WriteLine("staged {0} of {1} files into {2}", nStaged, lstFiles.Count, Settings.GetInstance()._Configurations.CacheFolder);
            return nStaged == lstFiles.Count ? 0 : 1;
        }

        /// <summary>
        /// Hands each file to the backup plug-in (read in place, hashed, metadata written) and
        /// returns how many it staged; -1 when the plug-in refuses its settings.
        /// </summary>
        public int nStageFiles(IEnumerable<string> lstFiles, Dictionary<FilesExtensionsTypes, FilesExtensions> dicStreamRules)
        {
            if (oBackupPlugin == null)
            {
                oBackupPlugin = oCreateBackupPlugin();
                if (oBackupPlugin == null)
                {
                    return -1;
                }
            }
            Directory.CreateDirectory(Settings.GetInstance()._Configurations.CacheFolder);
            oBackupPlugin.DicStreamingRulesExtensionsTypes = dicStreamRules;
            ColdStorageValidator oColdValidator = new ColdStorageValidator();
            DataSelectionScaner.OCRValidator oOCRValidator = new DataSelectionScaner.OCRValidator();
            nFilesStaged = 0;
            foreach (string sPath in lstFiles)
            {
                FileInfo fiFile = new FileInfo(sPath);
                if (!fiFile.Exists)
                {
                    // The plug-in reads the file's length before it guards its work, so a file that
                    // went away is reported here.
                    Console.WriteLine("{0}\t{1}", DalvoniaErrorCodes.FileNotFound, sPath);
                    continue;
                }
                dCurrentFileProgress = 0;
                bool bAborted;
                // The staged name is the hash of the source path plus its extension, e.g.
                // "1234567890.txt", so one source always stages under one name.
                oBackupPlugin.vProcessFile(fiFile, Platform.ComputeHash(fiFile.FullName).ToString(), true, out bAborted, oColdValidator, oOCRValidator);
                if (bAborted)
                {
                    Console.WriteLine("Paused\t{0}", sPath);
                }
            }
            return nFilesStaged;
        }

        /// <summary>
        /// Creates the FileCompressor as the backup plug-in, with hashing and metadata on, listening
        /// to its events; null when it refuses the settings document.
        /// </summary>
        private IBackupPlugin oCreateBackupPlugin()
        {
            FileCompressor oCompressor = new FileCompressor();
            // The plug-in hashes files and writes their .gsxml only when bCompressOnly is off.
            oCompressor.bCompressOnly = false;
            IBackupPlugin oPlugin = oCompressor;
            // The plug-in raises these events without checking for listeners, so all three are needed.
            oPlugin.ReportedProgressEvent += vOnPluginProgress;
            oPlugin.FileProcessingCompletedEvent += vOnFileProcessingCompleted;
            oPlugin.BakupPluginErrorOcurredEvent += vOnBackupPluginError;
            if (!oPlugin.bSetSettings(xDocBuildPluginSettings()))
            {
                return null;
            }
            return oPlugin;
        }

        /// <summary>
        /// The plug-in's settings document (Root/Settings/...): copy buffer, compression level, free
        /// space floor and name handling from AppConfig, the destination is the backup cache folder,
        /// encryption and its password come from the account's plan. A missing AppConfig value
        /// leaves its node out, which the plug-in reports.
        /// </summary>
        public XmlDocument xDocBuildPluginSettings()
        {
            Settings oSettings = Settings.GetInstance();
            XmlDocument xDoc = new XmlDocument();
            XmlNode xnSettings = xDoc.AppendChild(xDoc.CreateElement("Root")).AppendChild(xDoc.CreateElement("Settings"));
            vAddSetting(xnSettings, "CopyBufferSize", oSettings.sGetAppConfig("AppConfig:CopyBufferSize"));
            vAddSetting(xnSettings, "DestinationFolderPath", oSettings._Configurations.CacheFolder);
            vAddSetting(xnSettings, "PreserveSourceFileName", oSettings.sGetAppConfig("AppConfig:PreserveSourceFileName"));
            vAddSetting(xnSettings, "IsEncrypted", oSettings._OnlineSettings.AccountPlan == OnlineSettings.PlanType.Encrypted ? "True" : "False");
            vAddSetting(xnSettings, "CompressionLevel", oSettings.sGetAppConfig("AppConfig:CompressionLevel"));
            vAddSetting(xnSettings, "EncryptionPassWord", oSettings._OnlineSettings.EncryptionPassword ?? "");
            vAddSetting(xnSettings, "DiskSpaceLimit", oSettings.sGetAppConfig("AppConfig:DiskSpaceLimit"));
            return xDoc;
        }

        private static void vAddSetting(XmlNode xnSettings, string sName, string sValue)
        {
            if (sValue != null)
            {
                xnSettings.AppendChild(xnSettings.OwnerDocument.CreateElement(sName)).InnerText = sValue;
            }
        }

        private void vOnPluginProgress(string sFilePath, double dDone, int nTotal)
        {
            dCurrentFileProgress = nTotal > 0 ? dDone * 100 / nTotal : dDone;
        }

        private void vOnFileProcessingCompleted(string sFilePath, DalvoniaErrorCodes eErrorCode, bool bEmptyCheckSum)
        {
            if (eErrorCode == DalvoniaErrorCodes.Success)
            {
                nFilesStaged++;
                Console.WriteLine("Success\t{0}", sFilePath);
            }
            else
            {
                Console.WriteLine("{0}\t{1}\t(stopped at {2:0}%)", eErrorCode, sFilePath, dCurrentFileProgress);
            }
        }

        private void vOnBackupPluginError(DalvoniaErrorCodes eErrorCode, string sMessage)
        {
            Console.WriteLine("backup plug-in error {0}: {1}", eErrorCode, sMessage);
        }
    }
}
