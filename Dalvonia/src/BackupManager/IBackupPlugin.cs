/*
 * The contract between the backup manager and a staging plug-in. The manager gives the plug-in its
 * settings document with bSetSettings, then the stream rules, then calls a vProcessFile overload
 * for each file and learns the outcome through the events. The overloads take a file as a name
 * with a volume path, as a CompressorFileInfo, or as a FileSystemInfo. vPause, vResume and
 * vAbortFile act on work in progress.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// What the backup manager sees of a plug-in that stages files into the backup cache: its
    /// settings, the stream rules, the processing calls, pause/abort and its events.
    /// </summary>
    public interface IBackupPlugin
    {
        event ReportSpeed ReportedSpeedEvent;
        event ReportProgress ReportedProgressEvent;
        /// <summary>
        /// The manager counts a file as staged only when this event reports Success, not from
        /// vProcessFile's return value.
        /// </summary>
        event FileProcessingCompleted FileProcessingCompletedEvent;
        event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        string Hash { get; }
        string SmallThumbnailHash { get; set; }
        string LargeThumbnailHash { get; set; }
        /// <summary>
        /// Set-only, so callers that need the rules again must keep their own reference.
        /// </summary>
        Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamingRulesExtensionsTypes { set; }

        /// <summary>
        /// Returns false when the document is refused; the manager then keeps no plug-in, and
        /// staging returns -1.
        /// </summary>
        bool bSetSettings(XmlDocument xdocSettings);

        /// <summary>
        /// When bAborted comes back true, the manager prints the file as paused.
        /// </summary>
        string vProcessFile(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string vProcessFile(FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, ColdStorageValidator CSVal = null, DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null);

        bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null, DataSelectionScaner.OCRValidator OCRVal = null);

        void vPause();
        void vResume();
        void vAbortFile(string sFilePath);
    }
}
