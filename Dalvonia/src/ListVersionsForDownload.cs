/*
 * Fills a restore worker's queue by asking the online service, machine by machine, for the file
 * versions under the chosen folders and files, and can then start a cold-storage restore job.
 * GetVersionsList sends path batches through vSendOnlineHandlerRequestWithType. It then polls
 * _batchCompleteEvent until oBririRo_MetaFunctionCompleteEvent, running on another thread, has
 * parsed the reply pages and set it. That handler queues files into the worker's restore and delta
 * lists, filters them by date range and deleted flag, and gathers cold-storage skip IDs. While the
 * server reports more, it requests the next page through _delSendReq. Failures go through
 * vResendRequest, which repeats the same page a bounded number of times before ending the batch as
 * failed, and an abort is signalled through a manual-reset event checked between steps.
 */
namespace Dalvonia
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using DalvoniaSharedLib;
    using BririRo;
    using System.Threading;


    /// <summary>
    /// Holds per-run state shared between the polling thread in GetVersionsList and the reply
    /// handlers running on other threads: page position, the current batch, the batch result and
    /// the two events that coordinate them.
    /// </summary>
    public class ListVersionsForDownload : OnlineHandlerBase
    {
        #region Events

        /// <summary>
        /// Raised from GetVersionsList when every machine has been listed, right after the
        /// cold-storage start request is handed off if there is one, with the last stored error
        /// code and the worker.
        /// </summary>
        public event ListDownloadFilesCompleteDelegate eventDownloadListFilesComplete;
        /// <summary>
        /// Raised with the running count of queued files, at most once per _ProgressSpan while a
        /// page is parsed and once more after each page.
        /// </summary>
        public event ListDownloadFilesProgressDelegate eventDownloadListFilesProgress;
        /// <summary>
        /// Raised from GetVersionsList with _lastErrorCode when a batch ends unsuccessfully; the
        /// run returns right after it.
        /// </summary>
        public event ListDownloadFilesErrorDelegate eventDownloadListFilesError;
        public override event OnlineHandlerActionProgress OnlineHandlerActionProgressEvent;
        public override event OnlineHandlerActionComplete OnlineHandlerActionCompleteEvent;
        public override event OnlineHandlerError OnlineHandlerErrorEvent;
        /// <summary>
        /// Target of every resend and next-page request; it points at the list request while
        /// listing and is switched to the cold-storage start request afterwards, so handler retries
        /// repeat whichever request is current.
        /// </summary>
        private event SendRequestDel _delSendReq;
        #endregion

        /// <summary>
        /// Page number within the current batch, sent as Index; set back to 0 before each new batch
        /// and raised by one for each further page the server reports.
        /// </summary>
        private long _Index = 0;
        /// <summary>
        /// Position returned as MarkerID in Intelli mode and sent back with the next page; reset to
        /// 0 together with _Index.
        /// </summary>
        private long _MarkerID = 0;

        /// <summary>
        /// Page size sent as Limit for normal lists, and also the number of file paths gathered
        /// into one file batch.
        /// </summary>
        private const long _Limit = 2000;
        /// <summary>
        /// Page size sent as Limit for cold-storage lists.
        /// </summary>
        private const long _LimitCS = 2000;
        /// <summary>
        /// Time of the last throttled progress event; MinValue lets the first processed file report
        /// at once.
        /// </summary>
        private DateTime _LastSentProgressDate = DateTime.MinValue;
        private readonly TimeSpan _ProgressSpan = new TimeSpan(0, 0, 0, 0, 100);
        /// <summary>
        /// Number of folders per request batch; 12 folders go out as batches of 5, 5 and 2.
        /// </summary>
        private int foldersLimit = 5;
        /// <summary>
        /// Machine info of the current run; the resend paths check it before sending.
        /// </summary>
        private MachineInfo _info = null;
        private readonly List<RestoreFileInfoItem> _Files = new List<RestoreFileInfoItem>();
        private string _sourceMachineGUID = "";
        /// <summary>
        /// Paths of the batch being requested, mapped to true for folders and false for files; the
        /// list XML is built from it, so it must hold only the current batch.
        /// </summary>
        private Dictionary<string, bool> _ListfilesRequest = null;
        /// <summary>
        /// Files accepted across all pages and machines in this run, as reported by the progress
        /// event.
        /// </summary>
        private long _nTotalFilesProcessed = 0;
        /// <summary>
        /// Worker that receives the queued files and supplies the date range, cold-storage,
        /// deleted-file and version-restore settings read here.
        /// </summary>
        private RestoreWorkers _RestoreWorker = null;
        /// <summary>
        /// Set by AbortPopulation; nothing in this class resets it, so once set every later
        /// population on this instance stops at its first check.
        /// </summary>
        private readonly ManualResetEvent _abortEvent;
        /// <summary>
        /// Reset before each batch is sent and set by a reply handler when the batch is finished,
        /// has failed or was aborted; GetVersionsList polls it.
        /// </summary>
        private readonly ManualResetEvent _batchCompleteEvent;
        /// <summary>
        /// Required before any request: both send methods throw without it.
        /// </summary>
        private Settings thisSettings = null;
        /// <summary>
        /// Replacement file names keyed by the hash of a file's request-form path; entries are
        /// added on each call and kept across calls on the same instance.
        /// </summary>
        private Dictionary<ulong, string> AlternativeNames = new Dictionary<ulong, string>();
        public bool ForceResetCSJobs = false;

        /// <summary>
        /// Cold-storage job ID sent as JobID; taken from the machine's item info, then overwritten
        /// by the JobID of each reply.
        /// </summary>
        private string _coldRestoreJob = "";
        /// <summary>
        /// Server IDs of cold-storage files not to restore, sent pipe-joined as Skip; filled only
        /// during cold-storage restores.
        /// </summary>
        private List<string> _filesToAbort = null;

        /// <summary>
        /// Result of the last finished batch, written by the reply handlers and read by the waiting
        /// loop once the batch event is set.
        /// </summary>
        private bool _bLastResultSuccess = true;
        /// <summary>
        /// Kind of the current batch, so that resends and next pages repeat it as a folder or a
        /// file request.
        /// </summary>
        private bool _isFolder = false;
        private MachineInfo.FlagsNumbers _sourceMachineFlags;
        /// <summary>
        /// Settings XML built on the first send and reused for every later request on this
        /// instance.
        /// </summary>
        private XmlDocument _settingsDoc = null;
        private XmlDocument[] _ActionsDocs = null;
        /// <summary>
        /// Error stored when a batch fails, or ERR_SUCCESS when one completes; passed to the error
        /// and completion events.
        /// </summary>
        private DalvoniaErrorCodes _lastErrorCode;
        /// <summary>
        /// Resends of the current page since its last successful reply, and the most there may be.
        /// </summary>
        private int _nResends = 0;
        /// <summary>
        /// Failures with _nResends at 0 to 4 each trigger a resend, so five resends of one page are
        /// allowed and the sixth failure ends the batch.
        /// </summary>
        private const int nMaxResends = 5;

        #region Constructors and public methods

        public ListVersionsForDownload()
        {
            // Both events start unset: no abort is pending and no batch has completed.
            _abortEvent = new ManualResetEvent(false);
            _batchCompleteEvent = new ManualResetEvent(false);
        }

        public void SetSettings(Settings settings)
        {
            thisSettings = settings;
        }

        /// <summary>
        /// Copies the given IDs into a new skip list; null keeps the current list unchanged.
        /// </summary>
        public void SetAbortList(List<string> abortList)
        {
            if (abortList == null)
                return;
            _filesToAbort = new List<string>();
            _filesToAbort.AddRange(abortList);
        }
        #endregion

        /// <summary>
        /// Handle online request of ListVersionsForDownload plugin
        /// </summary>
        /// <param name="oMachineInfo">Contains account EMAIL,ACCOUNT PASSWORD, MACHINE GUID and FOLDER HASH</param>
        public override void vSendOnlineHandlerRequest(MachineInfo oMachineInfo)
        {
        }

        /// <summary>
        /// Handle online request of ListVersionsForDownload plugin
        /// </summary>
        /// <param name="oMachineInfo">Contains account EMAIL,ACCOUNT PASSWORD, MACHINE GUID and FOLDER HASH</param>
        public void vSendOnlineHandlerRequestWithType(MachineInfo oMachineInfo, bool isFolder)
        {
            // Fails at once without settings, since every request carries the settings XML as its
            // first document.
            if (thisSettings == null)
                throw new Exception("Invalid settings");
            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            // The action XML is rebuilt on each call from the current _Index, _MarkerID,
            // _ListfilesRequest and cold-storage fields, so those must be set before calling; the
            // reply comes back through the handlers subscribed on oBririRo.
            _ActionsDocs = new XmlDocument[2] { _settingsDoc, xDocCreateListFilesDownloadActionXML(oMachineInfo, isFolder) };
            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Sends the cold-storage start request; like the list request, it pairs the shared
        /// settings XML with a freshly built action document that carries the current JobID and
        /// skip list.
        /// </summary>
        public void vSendStartHandlerRequest(MachineInfo oMachineInfo, bool isFolder)
        {
            if (thisSettings == null)
                throw new Exception("Invalid settings");
            if (_settingsDoc == null)
                _settingsDoc = xDocCreateSettingsXMLforOMCall(thisSettings, false, false);
            _ActionsDocs = new XmlDocument[2] { _settingsDoc, xDocCreateColdStorageStartXML(oMachineInfo, isFolder) };
            oBririRo.vPrepareActions(_ActionsDocs, true);
        }

        /// <summary>
        /// Only signals; listing stops at its next check of _abortEvent: between paths, while
        /// waiting for a batch, or after a page has been parsed.
        /// </summary>
        public void AbortPopulation()
        {
            if (_abortEvent != null)
                _abortEvent.Set();
        }

        /// <summary>
        /// This method will create a xml and execute a meta action to get the versions of a certain file from the server
        /// </summary>
        /// <param name="Info">The machine info to send the request with</param>
        /// <param name="machinesList">The source machines with the items to list</param>
        /// <param name="worker">The restore worker that receives the listed files</param>
        public void GetVersionsList(MachineInfo Info, Dictionary<string, RestoreWorkers.RestoreMachineItemInfo> machinesList, RestoreWorkers worker)
        {
            // Bad arguments go through the same error handler as server errors, and the method
            // returns without raising any list event.
            if (machinesList == null || machinesList.Count == 0 || worker == null || Info == null)
            {
                oBririRo_ErrorOccurred(DalvoniaSharedLib.DalvoniaErrorCodes.ERR_GENERAL_Argument, "Invalid argument specified to download");
                return;
            }
            // Resets the per-run state so a second call on the same instance starts at the first
            // page with an empty count and a fresh resend budget.
            _Files.Clear();
            _info = Info;
            _Index = 0;
            _MarkerID = 0;
            _nTotalFilesProcessed = 0;
            _LastSentProgressDate = DateTime.MinValue;
            _nResends = 0;
            _RestoreWorker = worker;
            _ListfilesRequest = new Dictionary<string, bool>();

            // A fresh online manager and resend delegate for each call, so calling this again on the
            // same instance still holds one subscription of each handler.
            oBririRo = new DalvoniaOnlineManager();
            _delSendReq = null;
            oBririRo.MetaFunctionCompleteEvent += oBririRo_MetaFunctionCompleteEvent;
            oBririRo.ErrorOccurred += oBririRo_ErrorOccurred;
            _delSendReq += new SendRequestDel(vSendOnlineHandlerRequestWithType);

            // Cold-storage runs need a skip list even when SetAbortList was not called, because
            // the request builders and ClearAbortList read it during those runs.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                if (_filesToAbort == null)
                    _filesToAbort = new List<string>();
            }

            // Keyed by path, so a path listed twice for a machine is requested once. Both are
            // emptied for each machine, so its requests carry only its own items.
            Dictionary<string, bool> folders = new Dictionary<string, bool>();
            Dictionary<string, bool> files = new Dictionary<string, bool>();


            // Machines are listed one after another; each runs all of its folder batches and then
            // its file batches before the next machine starts.
            foreach (var item in machinesList)
            {
                folders.Clear();
                files.Clear();
                // Each machine starts as not succeeded. If its folder dictionary is empty, the
                // check after the folder loop sets it to succeeded before files are listed.
                _bLastResultSuccess = false;
                // Per-machine values used by the reply handler and the request builders: the GUID
                // that each cold-storage JobID is mapped to, and the machine's cold job ID.
                _sourceMachineGUID = item.Key;
                _sourceMachineFlags = item.Value.MachineFlags;
                _coldRestoreJob = item.Value.ColdJobID;
                // Splits the machine's items: folders are pruned against each other, while files
                // are taken as they are and may bring a replacement name.
                foreach (var ri in item.Value.Items)
                {
                    if (ri.Folder)
                    {
                        // Before a folder is added, any folder already collected that lies inside
                        // it is dropped, so a parent and its subfolder are not both requested.
                        var _Skeys = folders.Keys.ToList();
                        // Iterates a snapshot of the keys, so removing entries from the dictionary
                        // inside the loop is allowed.
                        for (int i = _Skeys.Count - 1; i >= 0; i--)
                        {
                            // Both paths get a trailing separator and are compared
                            // case-insensitively. Example: a new C:\A against a kept C:\A\B gives
                            // C:\A\ and C:\A\B\; the first seven characters differ but the first
                            // five match, so C:\A\B is removed. A kept C:\AB stays, because C:\A\
                            // is not its prefix. Only kept entries are pruned; the new path is
                            // added even when a kept folder already contains it.
                            string cpath = PathHelper.AddBS(ri.Path);
                            string fpath = PathHelper.AddBS(_Skeys[i]);
                            //check for path duplicate candidates
                            if ((String.Compare(cpath, 0, fpath, 0, fpath.Length,true) != 0) &&
                                (String.Compare(cpath, 0, fpath, 0, cpath.Length,true) == 0))
                            {
                                //remove the more detailed folder
                                folders.Remove(_Skeys[i]);
                                continue;
                            }
                        }
                        folders[ri.Path] = ri.Folder;
                    }
                    else
                    {
                        files[ri.Path] = ri.Folder;//false for files
                        // Keyed by the hash of the path in the server's form (forward slashes, no
                        // drive colon, as the request sends it), which the returned path must
                        // match for the replacement name to apply.
                        if (!string.IsNullOrEmpty(ri.AlternativeName))
                            AlternativeNames[Platform.ComputeHash(ri.Path.Replace('\\', '/').Replace(":", ""))] = ri.AlternativeName;
                    }
                }
                // Counts this machine's folders, so a request goes out after every foldersLimit-th
                // folder and after the last one.
                int nProcessedFolders = 0;
                foreach (var _item in folders)
                {
                    if (_abortEvent.WaitOne(0))
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                        return;
                    }
                    nProcessedFolders++;
                    //split request into smaller chunks to ease responding delay
                    _ListfilesRequest[_item.Key] = _item.Value;
                    // Example with 12 folders and foldersLimit 5: requests go out at 5, 10 and 12,
                    // each carrying the folders gathered since the previous send.
                    if ((nProcessedFolders % foldersLimit == 0) || (nProcessedFolders == folders.Keys.Count))
                    {
                        // Set before sending, so resends and next pages of this batch stay folder
                        // requests.
                        _isFolder = true;
                        // Reset before the send, so a completion left over from the previous batch
                        // cannot end this wait early.
                        _batchCompleteEvent.Reset();
                        // Further pages of this batch are requested from the reply handler, which
                        // sets _batchCompleteEvent only after the last page, after an abort, or on
                        // a final failure.
                        vSendOnlineHandlerRequestWithType(Info, true);
                        // Polls every 500 ms instead of blocking, so an abort is noticed while the
                        // server is still replying.
                        while (!_batchCompleteEvent.WaitOne(0))
                        {
                            if (_abortEvent.WaitOne(0))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                return;
                            }
                            Thread.Sleep(500);
                        }
                        // A failed batch stops the whole run, including any machines not yet
                        // listed.
                        if (!_bLastResultSuccess)
                        {
                            this.eventDownloadListFilesError(_lastErrorCode);
                            return;
                        }
                        // Starts the next batch with an empty path set at page 0 and marker 0.
                        _ListfilesRequest.Clear();
                        _Index = 0;
                        _MarkerID = 0;
                    }
                }
                // A machine with only files has no folder batch to set the flag, so it is marked
                // as succeeded here; otherwise the flag holds the result of its last folder batch.
                if (folders.Count == 0)
                {
                    _bLastResultSuccess = true;
                }
                if (_bLastResultSuccess)
                {
                    // Clears leftover folder paths before the file batches; nProcessedFolders is
                    // reused as the file counter.
                    _ListfilesRequest.Clear();
                    nProcessedFolders = 0;
                    foreach (var _item in files)
                    {
                        if (_abortEvent.WaitOne(0))
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                            return;
                        }
                        nProcessedFolders++;

                        // Add cannot meet a duplicate key here: the set is emptied after each
                        // batch and the keys of files are unique.
                        _ListfilesRequest.Add(_item.Key, _item.Value);
                        // File batches hold _Limit paths each: 4500 files go out at 2000, 4000 and
                        // 4500.
                        if (nProcessedFolders % _Limit == 0 || nProcessedFolders == files.Keys.Count)
                        {
                            // Marks the batch as a file request for the resends and next pages
                            // that follow it.
                            _isFolder = false;
                            _batchCompleteEvent.Reset();
                            vSendOnlineHandlerRequestWithType(Info, false);
                            while (!_batchCompleteEvent.WaitOne(0))
                            {
                                if (_abortEvent.WaitOne(0))
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                                    return;
                                }
                                Thread.Sleep(500);
                            }
                            if (!_bLastResultSuccess)
                            {
                                this.eventDownloadListFilesError(_lastErrorCode);
                                return;
                            }
                            _ListfilesRequest.Clear();
                            _Index = 0;
                            _MarkerID = 0;
                        }
                    }
                }
            }
            // After every machine is listed, a cold-storage run sends one start request on a fresh
            // manager whose handlers retry it on error, and _delSendReq is switched so that those
            // retries send the start request again.
            if (_RestoreWorker.bIsColdStorageRestore)
            {
                //start cold storage
                oBririRo = new DalvoniaOnlineManager();
                oBririRo.MetaFunctionCompleteEvent += oBririRo_CSStartSuccess;
                oBririRo.ErrorOccurred += oBririRo_CSStrartError;
                _delSendReq -= new SendRequestDel(vSendOnlineHandlerRequestWithType);
                _delSendReq += new SendRequestDel(vSendStartHandlerRequest);
                _batchCompleteEvent.Reset();
                // At this point files holds the last machine's file paths, so isFolder is true
                // only when that machine had none.
                vSendStartHandlerRequest(Info, files.Count == 0);
            }

            // Raised without waiting for the cold-storage start reply; the code passed is the one
            // stored by the last finished batch.
            eventDownloadListFilesComplete(_lastErrorCode, _RestoreWorker);
        }

        /// <summary>
        /// Retries the same request, with the same page and marker, on a thread-pool thread.
        /// </summary>
        void oBririRo_ErrorOccurred(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            // Resends only once a run has set _info.
            if (_info != null)
                vResendRequest(errorCode);
        }

        /// <summary>
        /// Resends the current page, with the same Index and MarkerID, after an error or an
        /// unusable reply. After nMaxResends resends of one page in a row the batch ends as failed
        /// with eError, which the waiting GetVersionsList raises as eventDownloadListFilesError.
        /// </summary>
        private void vResendRequest(DalvoniaErrorCodes eError)
        {
            // Example: failures with _nResends at 0 to 4 each resend and count up; a sixth
            // failure, at 5, stores eError, marks the batch failed and releases the waiting loop.
            if (_nResends >= nMaxResends)
            {
                _lastErrorCode = eError;
                _bLastResultSuccess = false;
                _batchCompleteEvent.Set();
                return;
            }
            _nResends++;
            // BeginInvoke runs the send on a thread-pool thread, so the handler returns at once;
            // _Index and _MarkerID are unchanged, so the same page is requested again.
            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
        }

        /// <summary>
        /// Handles the reply to the cold-storage start request. A non-success ErrorCode or
        /// unparsable XML sends the request again through _delSendReq; a reply without ErrorCode,
        /// or with ERR_SUCCESS, ends handling. None of these retries counts against nMaxResends.
        /// </summary>
        void oBririRo_CSStartSuccess(string sMetaActionResult)
        {
            try
            {
                XmlDocument xActionResult = new XmlDocument();
                // With no resolver, external entities and DTD references in the reply are not
                // fetched.
                xActionResult.XmlResolver = null;
                xActionResult.LoadXml(sMetaActionResult);
                XmlNode xNodeError = xActionResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeError != null)
                {
                    DalvoniaErrorCodes eErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeError.InnerText);
                    if (eErrorCode != DalvoniaErrorCodes.ERR_SUCCESS)
                    {
                        if (_info != null)
                            _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
            }
        }

        /// <summary>
        /// Each transport error retries the start request, with no count kept.
        /// </summary>
        void oBririRo_CSStrartError(DalvoniaErrorCodes errorCode, string errorMessage)
        {
            if (_info != null)
                _delSendReq.BeginInvoke(_info, _isFolder, null, null);
        }

        /// <summary>
        /// Records a server file ID to skip, only during cold-storage runs and only once, which
        /// keeps the pipe-joined Skip list free of duplicates; empty IDs from files without an ID
        /// attribute are recorded as well.
        /// </summary>
        private void AddToAbortList(string id)
        {
            if (!_RestoreWorker.bIsColdStorageRestore || _filesToAbort == null || _filesToAbort.Contains(id))
                return;
            _filesToAbort.Add(id);
        }

        /// <summary>
        /// Empties the skip list during cold-storage runs; it is called before each page's files
        /// are read, so the next request's Skip carries only IDs from the latest page.
        /// </summary>
        private void ClearAbortList()
        {
            if (!_RestoreWorker.bIsColdStorageRestore)
                return;
            _filesToAbort.Clear();
        }

        /// <summary>
        /// Handles each list reply page on the thread that delivers it: checks the error code,
        /// takes MarkerID and JobID, and queues the listed files into the restore worker. It then
        /// either asks for the next page or marks the batch finished, and any unusable reply goes
        /// to vResendRequest.
        /// </summary>
        private void oBririRo_MetaFunctionCompleteEvent(string sMetaActionResult)
        {
            try
            {
                XmlDocument xActionResult = new XmlDocument();
                xActionResult.XmlResolver = null;
                xActionResult.LoadXml(sMetaActionResult);

                XmlNode xNodeError = xActionResult.SelectSingleNode("/OnlineApi/Response/ErrorCode");
                if (xNodeError != null)
                {
                    // Convert.ToInt32 throws on non-numeric text, which the outer catch turns into
                    // a resend with GeneralError.
                    DalvoniaErrorCodes eErrorCode = (DalvoniaErrorCodes)Convert.ToInt32(xNodeError.InnerText);
                    if (eErrorCode != DalvoniaErrorCodes.ERR_SUCCESS)
                    {
                        if (_info != null)
                            vResendRequest(eErrorCode);
                        return;
                    }
                }

                #region Get marker id
                // Only Intelli mode reads a marker; otherwise _MarkerID keeps its value, which is
                // 0 at the start of each batch.
                if (Settings.GetInstance().IsIntelli())
                {
                    XmlNode xNodeMarkerID = xActionResult.SelectSingleNode("/OnlineApi/Response/Message/MarkerID");
                    if (xNodeMarkerID == null || String.IsNullOrEmpty(xNodeMarkerID.InnerText))
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed to get MarkerIDNode for restore, the ID was not found in the response");
                        if (_info != null)
                            vResendRequest(DalvoniaErrorCodes.GeneralError);
                        return;
                    }
                    try
                    {
                        // The parsed int widens into the long field; a value outside the int range
                        // throws and is handled below.
                        _MarkerID = Convert.ToInt32(xNodeMarkerID.InnerText.Trim());
                    }
                    catch (Exception ex)
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException("Failed to parse MarkerID Node for restore, the ID is malformed", ex);
                        if (_info != null)
                        {
                            vResendRequest(DalvoniaErrorCodes.GeneralError);
                            return;
                        }
                    }
                }
                #endregion

                #region Get Job ID 
                // Cold-storage replies must carry a JobID. It is mapped once to the current source
                // machine and kept in _coldRestoreJob, so the next page and the start request send
                // it.
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    XmlNode xNodeJobID = xActionResult.SelectSingleNode("/OnlineApi/Response/Message/JobID");
                    if (xNodeJobID == null || String.IsNullOrEmpty(xNodeJobID.InnerText))
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed to get JobID for cold storage restore, the ID was not found in the response");
                        if (_info != null)
                            vResendRequest(DalvoniaErrorCodes.GeneralError);
                        return;
                    }

                    if (!_RestoreWorker.sColdStorageJobIDs.ContainsKey(xNodeJobID.InnerText))
                        _RestoreWorker.sColdStorageJobIDs.Add(xNodeJobID.InnerText, _sourceMachineGUID);
                    _coldRestoreJob = xNodeJobID.InnerText;
                }
                #endregion

                XmlNode xFilesNode = xActionResult.SelectSingleNode("/OnlineApi/Response/Message/Files");
                if (xFilesNode == null || xFilesNode.Attributes == null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Malformed incomplete Files xml node in response");
                    if (_info != null)
                        vResendRequest(DalvoniaErrorCodes.GeneralError);
                    return;
                }

                //To determine wether the list request yielded all the files within the specified
                //paths or there is a either a file count cut off limit of a timeout, The attribute
                //IsThereMore is sent by the server as an indicator whether to send
                //another request with a different marker id and index
                bool IsThereMore = false;


                // A missing IsThereMore attribute makes GetNamedItem return null, so .Value throws
                // and the outer catch resends the page; Convert.ToBoolean also throws on text
                // other than True or False.
                IsThereMore = Convert.ToBoolean(xFilesNode.Attributes.GetNamedItem("IsThereMore").Value);
                XmlNodeList nodeList = xFilesNode.SelectNodes("File");
                if (nodeList == null)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("Failed getting files node list, possible xml malformation");
                    if (_info != null)
                        vResendRequest(DalvoniaErrorCodes.GeneralError);
                    return;
                }
                ClearAbortList();
                foreach (XmlNode xnode in nodeList)
                {

                    try
                    {
                        if (xnode.Attributes != null)
                        {
                            string _tempIDString = "";
                            // Only cold-storage files carry an ID to skip; a missing attribute
                            // throws inside the inner try and leaves the ID empty.
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                try
                                {
                                    _tempIDString = xnode.Attributes.GetNamedItem("ID").Value;
                                }
                                catch (Exception)
                                {

                                }
                            }

                            // A missing Path attribute throws into the per-node catch, which logs
                            // it and moves on; an empty Path is skipped with a warning.
                            string _FilePath = xnode.Attributes.GetNamedItem("Path").Value;
                            if (String.IsNullOrEmpty(_FilePath))
                            {
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("No Path specified for file: " + _FilePath, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.IO);
                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skipping file: " + _FilePath, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.IO);
                                continue;
                            }

                            string _DownloadURL = String.Empty;

                            // Normal restores need a download URL for each file; cold-storage
                            // entries keep an empty URL.
                            if (!_RestoreWorker.bIsColdStorageRestore)
                            {
                                _DownloadURL = xnode.Attributes.GetNamedItem("URL").Value;
                                if (String.IsNullOrEmpty(_DownloadURL))
                                {
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("No download URL specified for file: " + _FilePath, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.IO);
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Skipping file: " + _FilePath, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.IO);
                                    continue;
                                }
                            }

                            RestoreFileInfoItem ritem = new RestoreFileInfoItem(false);
                            // Collapses doubled slashes before hashing, so the queue is keyed by
                            // the normalized server path.
                            _FilePath = _FilePath.Replace("//", "/");
                            ritem.FilePath = _FilePath;
                            ritem.DownloadURL = _DownloadURL;
                            // Taken before any replacement name is applied, so the queue and delta
                            // entries stay keyed by the server path.
                            ulong itemHash = Platform.ComputeHash(ritem.FilePath);
                            if (AlternativeNames.ContainsKey(itemHash) && !_RestoreWorker.bIsColdStorageRestore)
                            {
                                //alternative name is in effect, replace the file name
                                int lastIndex = ritem.FilePath.LastIndexOf('/');
                                if (lastIndex > -1)
                                {
                                    ritem.FilePath = ritem.FilePath.Substring(0, lastIndex + 1) + AlternativeNames[itemHash];
                                }
                                else
                                    // path has no directory, use the alternative name alone
                                    ritem.FilePath = AlternativeNames[itemHash];
                                //replace doubled / if they appear
                                ritem.FilePath = ritem.FilePath.Replace("//", "/");
                            }

                            // M_date and B_date are Windows file times; the dates, the range
                            // filter and the newer-version check apply only when both are
                            // positive.
                            long ModDate = Convert.ToInt64(xnode.Attributes.GetNamedItem("M_date").Value);
                            long BackupDate = Convert.ToInt64(xnode.Attributes.GetNamedItem("B_date").Value);
                            if (ModDate > 0 && BackupDate > 0)
                            {
                                ritem.ModDate = DateTime.FromFileTime(ModDate);
                                ritem.BackupDate = DateTime.FromFileTime(BackupDate);


                                // Bounds are inclusive, so a date equal to DateRangeStart or
                                // DateRangeEnd is kept; any option other than ModificationDate
                                // filters by backup date.
                                if (_RestoreWorker.EnableDateRange)
                                {
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            if ((ritem.ModDate > _RestoreWorker.DateRangeEnd) || (ritem.ModDate < _RestoreWorker.DateRangeStart))
                                            {
                                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" will not be restored", _FilePath));
                                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("The file's modification date does not fall within the specified range: {0}", ritem.ModDate.ToShortDateString()));
                                                AddToAbortList(_tempIDString);
                                                continue;
                                            }
                                            break;
                                        default:
                                            if ((ritem.BackupDate > _RestoreWorker.DateRangeEnd) || (ritem.BackupDate < _RestoreWorker.DateRangeStart))
                                            {
                                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" will not be restored", _FilePath));
                                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("The file's backup date does not fall within the specified range: {0}", ritem.BackupDate.ToShortDateString()));
                                                AddToAbortList(_tempIDString);
                                                continue;
                                            }
                                            break;
                                    }
                                }

                                //skip files which are already in queue, this will be the case for intelli restore 
                                //with multiple  files with same path 
                                RestoreFileInfoItem item = _RestoreWorker.GetItemInRestoreListByID(itemHash);
                                // DateRangeOption picks the compared date even when the range
                                // filter is off. The queued version is kept only when it is
                                // strictly newer; an equal or older one is replaced below.
                                if (item != null)
                                {
                                    switch (_RestoreWorker.DateRangeOption)
                                    {
                                        case RestoreWorkers.DateRangeOptions.ModificationDate:
                                            if (item.ModDate > ritem.ModDate)
                                            {
                                                continue;
                                            }
                                            break;
                                        default:
                                            if (item.BackupDate > ritem.BackupDate)
                                                continue;
                                            break;
                                    }
                                }
                            }

                            // The server's Flag value becomes the file's flag set. A deleted
                            // version is dropped, and its ID goes to the skip list, unless the job
                            // restores deleted files or is a version restore.
                            ritem.Flags = (BackupManager.FileFlags.FlagsNumbers)Convert.ToInt64(xnode.Attributes.GetNamedItem("Flag").Value);

                            if ((ritem.Flags & BackupManager.FileFlags.FlagsNumbers.Deleted) == BackupManager.FileFlags.FlagsNumbers.Deleted && !_RestoreWorker.bRestoreDeletedFiles && !_RestoreWorker.IsVersionRestore)
                            {

                                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("File: \"{0}\" is deleted and The job does not require restoring deleted files", _FilePath));
                                AddToAbortList(_tempIDString);
                                continue;

                            }

                            // A missing or non-numeric attribute or size value throws into the
                            // per-node catch, and the file is not counted.
                            ritem.FileAttributes = Convert.ToInt32(xnode.Attributes.GetNamedItem("Att").Value);
                            ritem.FileSizeCompressed = Convert.ToUInt64(xnode.Attributes.GetNamedItem("C_Size").Value);
                            ritem.FileSizeFlat = Convert.ToUInt64(xnode.Attributes.GetNamedItem("O_Size").Value);

                            // A zero flat size forces a zero compressed size, so empty files add
                            // nothing to either total.
                            if (ritem.FileSizeFlat == 0)
                                ritem.FileSizeCompressed = 0;

                            // Block sources and block files are queued under different keys and,
                            // when not already queued, are also joined into one delta entry.
                            if (ritem.IsBlockFile || ritem.IsBlockSource)
                            {
                                // this is the block file version entry, use the block file hash as the core item hash
                                try
                                {
                                    // A block source already queued with a path under itemHash is
                                    // skipped, leaving the totals and the count unchanged.
                                    if (ritem.IsBlockSource)
                                    {
                                        if (!String.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(itemHash).FilePath))
                                        {
                                            continue;
                                        }
                                        _RestoreWorker.AddOrUpdateItemInRestoreList(itemHash, ritem, true);
                                        // The item stays queued even when a check fails; a failing
                                        // download or hybrid-location check only records its ID to
                                        // skip.
                                        if (_RestoreWorker.VerifyFileDownload(ref ritem, false) != DalvoniaErrorCodes.ERR_SUCCESS)
                                            AddToAbortList(_tempIDString);
                                        else if (_RestoreWorker.VerifyHybridLocation(ref ritem) != DalvoniaErrorCodes.ERR_SUCCESS)
                                            AddToAbortList(_tempIDString);
                                    }
                                    else
                                    {
                                        // Block files use the hash of the decimal text of the path
                                        // hash, a key separate from the block source stored under
                                        // itemHash.
                                        ulong hashid = Platform.ComputeHash(itemHash.ToString());
                                        if (!String.IsNullOrEmpty(_RestoreWorker.GetItemInRestoreListByID(hashid).FilePath))
                                        {
                                            continue;
                                        }
                                        _RestoreWorker.AddOrUpdateItemInRestoreList(hashid, ritem, true);
                                        if (_RestoreWorker.VerifyFileDownload(ref ritem, false) != DalvoniaErrorCodes.ERR_SUCCESS)
                                            AddToAbortList(_tempIDString);
                                        else if (_RestoreWorker.VerifyHybridLocation(ref ritem) != DalvoniaErrorCodes.ERR_SUCCESS)
                                            AddToAbortList(_tempIDString);
                                    }
                                    #region delta item additional initialization procedures

                                    // Both halves of a delta pair go under itemHash, so the
                                    // block source and the block file meet in one DeltaItem
                                    // whichever arrives first.
                                    RestoreWorkers.DeltaItem delta = _RestoreWorker.GetItemFromDeltaListByID(itemHash);
                                    if (delta == null)
                                    {
                                        delta = new RestoreWorkers.DeltaItem();
                                    }
                                    if (ritem.IsBlockSource)
                                    {
                                        delta.BlockSourceItem = ritem;
                                    }
                                    else
                                    {
                                        delta.BLockItem = ritem;
                                        // HasBlockItem marks that the block half has arrived; the
                                        // block-source half sets no such flag here.
                                        delta.HasBlockItem = true;
                                    }

                                    _RestoreWorker.AddOrUpdateItemInDeltaList(itemHash, delta, true);
                                    #endregion
                                }
                                catch (Exception exm)
                                {
                                    // A failure here is logged, and the file still counts toward
                                    // the totals and the progress count below.
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to add item to restore list: " + ritem.FilePath, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception: " + exm.Message, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                                }
                            }
                            else
                            {
                                // A queued path is kept when no dates were compared above; after
                                // the comparison this version is the newer one and replaces it.
                                // Cold-storage entries always replace the queued item.
                                RestoreFileInfoItem oQueued = _RestoreWorker.GetItemInRestoreListByID(itemHash);
                                if (!_RestoreWorker.bIsColdStorageRestore && !String.IsNullOrEmpty(oQueued.FilePath) && (ModDate <= 0 || BackupDate <= 0))
                                {
                                    continue;
                                }
                                // A replaced item leaves the totals.
                                _RestoreWorker.nTotalCopySize -= oQueued.FileSizeFlat;
                                _RestoreWorker.nTotalDownloadSize -= oQueued.FileSizeCompressed;
                                _RestoreWorker.AddOrUpdateItemInRestoreList(itemHash, ritem, true);

                                if (_RestoreWorker.VerifyFileDownload(ref ritem, false) != DalvoniaErrorCodes.ERR_SUCCESS)
                                    AddToAbortList(_tempIDString);
                                else if (_RestoreWorker.VerifyHybridLocation(ref ritem) != DalvoniaErrorCodes.ERR_SUCCESS)
                                    AddToAbortList(_tempIDString);
                            }
                            // Every file that reaches this point adds its sizes, block entries
                            // included; since a replaced item's sizes were subtracted above, a
                            // path counts only its latest accepted version.
                            _RestoreWorker.nTotalCopySize += ritem.FileSizeFlat;
                            _RestoreWorker.nTotalDownloadSize += ritem.FileSizeCompressed;
                        }
                        else
                        {
                            Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogError("No node attributes specified, empty node detected in response");
                            continue;
                        }

                        // Only files that were not skipped are counted.
                        _nTotalFilesProcessed++;
                        // Throttles progress to one event per 100 ms; with files parsed at 0, 40
                        // and 120 ms, events fire at 0 and 120 ms.
                        if (DateTime.Now >= (_LastSentProgressDate + _ProgressSpan))
                        {
                            _LastSentProgressDate = DateTime.Now;
                            eventDownloadListFilesProgress.Invoke(_nTotalFilesProcessed);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad node is logged and skipped, and the rest of the page is still
                        // read.
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing node, possible xml malformation or invalid windows path", GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Returned node: " + xnode.ToString(), GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogException(ex.Message, ex);
                    }
                }

                // Always reports the page's final count, whatever the throttle allowed.
                eventDownloadListFilesProgress.Invoke(_nTotalFilesProcessed);

                // Ends the batch without asking for more pages; _bLastResultSuccess keeps its
                // earlier value.
                if (_abortEvent.WaitOne(0))
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Population Aborted");
                    _batchCompleteEvent.Set();
                    return;
                }

                // More pages remain: the same batch is requested again with the next Index and the
                // MarkerID read above, and the resend budget restarts. The batch event stays
                // unset, so the waiting loop keeps waiting.
                if (IsThereMore && _info != null)
                {
                    _Index++;
                    _nResends = 0;
                    _delSendReq.BeginInvoke(_info, _isFolder, null, null);
                    return;
                }

                // The last page is parsed: the batch is marked as succeeded and the waiting loop
                // is released.
                _lastErrorCode = DalvoniaErrorCodes.ERR_SUCCESS;
                _bLastResultSuccess = true;
                _nResends = 0;
                _batchCompleteEvent.Set();
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while parsing result, possible xml malformation", GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Resturned xml: " + sMetaActionResult, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception message: " + ex.Message);
                vResendRequest(DalvoniaErrorCodes.GeneralError);
            }
        }

        /// <summary>
        /// This method builds an xml document containing the xml structure for the internet request that starts a cold storage restore job
        /// </summary>
        /// <returns></returns>
        private XmlDocument xDocCreateColdStorageStartXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDocRet = null;
            try
            {
                xDocRet = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xeActionNode = (XmlElement)xDocRet.SelectSingleNode("OnlineApi/Action");
                if (xeActionNode == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");
                XmlElement xeClientXml = xDocRet.CreateElement("ClientXml");

                //build Action sub xml nodes
                System.Text.StringBuilder bXML = new System.Text.StringBuilder();
                bXML.Append("<Root><Settings>");
                bXML.Append("<Action>");
                bXML.Append("StartRestoreCold");
                bXML.Append("</Action>");
                bXML.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                bXML.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                bXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string coldJobID = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                    {
                        coldJobID = _coldRestoreJob;
                    }
                    bXML.Append("<JobID><![CDATA[" + coldJobID + "]]></JobID>");
                    StringBuilder skipBuilder = new StringBuilder();
                    // Example: IDs 7, 9 and 12 become 7|9|12; the test against the last entry
                    // relies on AddToAbortList keeping the IDs unique.
                    if (_filesToAbort.Count > 0)
                    {
                        String last = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (var str in _filesToAbort)
                        {
                            skipBuilder.Append(str);
                            if (str != last)
                                skipBuilder.Append('|');
                        }
                    }
                    bXML.Append("<Skip><![CDATA[" + skipBuilder.ToString() + "]]></Skip>");
                }

                bXML.Append("<DATE_OPTION><![CDATA[" + ((int)_RestoreWorker.DateRangeOption) + "]]></DATE_OPTION>");
                // An unset date (MinValue) is sent as 0, and any other date as a UTC Windows file
                // time.
                bXML.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                bXML.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");
                bXML.Append("</Settings></Root>");

                xeClientXml.InnerXml = bXML.ToString();
                xeActionNode.AppendChild(xeClientXml);
            }
            catch (Exception ex)
            {
                // On failure the document is returned as far as it was built, or null if building
                // the header failed.
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListMachines --- sCreateListMachinesActionXML Exception ::: " + ex.Message, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
            }
            return xDocRet;
        }

        /// <summary>
        /// This method builds an xml document containing the xml structure for the internet request of listing versions of a specific file
        /// </summary>
        /// <returns></returns>
        private XmlDocument xDocCreateListFilesDownloadActionXML(MachineInfo oMachineInfo, bool isFolder)
        {
            XmlDocument xDocRet = null;
            try
            {
                xDocRet = xmlDocBuildActionHeader("MetaFunction", 1, "");
                XmlElement xeActionNode = (XmlElement)xDocRet.SelectSingleNode("OnlineApi/Action");
                if (xeActionNode == null)
                    throw new Exception("unexpected xml returned from method xmlDocBuildActionHeader");
                XmlElement xeClientXml = xDocRet.CreateElement("ClientXml");

                //build Action sub xml nodes
                System.Text.StringBuilder bXML = new System.Text.StringBuilder();
                bXML.Append("<Root><Settings>");
                bXML.Append(_RestoreWorker.bIsColdStorageRestore ? "<Action>DownloadMultipleColdRange</Action>" : "<Action>DownloadRange</Action>");
                bXML.Append("<AccountEmail><![CDATA[" + oMachineInfo.AccountEmail + "]]></AccountEmail>");
                bXML.Append("<AccountPassWord><![CDATA[" + oMachineInfo.AccountPassWord + "]]></AccountPassWord>");
                bXML.Append("<GUID><![CDATA[" + oMachineInfo.MachineGUID + "]]></GUID>");
                // Index and MarkerID select which page of the batch the server returns.
                bXML.Append("<Index><![CDATA[" + _Index + "]]></Index>");
                bXML.Append("<MarkerID><![CDATA[" + _MarkerID + "]]></MarkerID>");
                bXML.Append("<Limit><![CDATA[" + (_RestoreWorker.bIsColdStorageRestore ? (_LimitCS.ToString()) : _Limit.ToString()) + "]]></Limit>");
                bXML.Append("<DATE_OPTION><![CDATA[" + ((int)_RestoreWorker.DateRangeOption) + "]]></DATE_OPTION>");
                bXML.Append("<DATE_FROM><![CDATA[" + (_RestoreWorker.DateRangeStart == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeStart.ToFileTimeUtc().ToString()) + "]]></DATE_FROM>");
                bXML.Append("<DATE_TO><![CDATA[" + (_RestoreWorker.DateRangeEnd == DateTime.MinValue ? "0" : _RestoreWorker.DateRangeEnd.ToFileTimeUtc().ToString()) + "]]></DATE_TO>");

                if (_RestoreWorker.bIsColdStorageRestore)
                {
                    string coldJobID = "-1";
                    if (!string.IsNullOrEmpty(_coldRestoreJob))
                    {
                        coldJobID = _coldRestoreJob;
                    }
                    bXML.Append("<JobID><![CDATA[" + coldJobID + "]]></JobID>");
                    StringBuilder skipBuilder = new StringBuilder();
                    if (_filesToAbort.Count > 0)
                    {
                        String last = _filesToAbort[_filesToAbort.Count - 1];
                        foreach (var str in _filesToAbort)
                        {
                            skipBuilder.Append(str);
                            if (str != last)
                                skipBuilder.Append('|');
                        }
                    }
                    bXML.Append("<Skip><![CDATA[" + skipBuilder.ToString() + "]]></Skip>");
                }

                // IsFolder repeats the batch kind, and IsHash=1 goes with entries that are path
                // hashes rather than paths.
                bXML.Append("<IsFolder><![CDATA[" + isFolder.ToString() + "]]></IsFolder>");
                bXML.Append("<Files IsHash=\"1\">");

                foreach (var item in _ListfilesRequest)
                {
                    if (string.IsNullOrEmpty(item.Key))
                    {
                        Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Encountered empty string when trying to send files list.. skipping entry", GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.IO);
                        continue;
                    }
                    // Entries under the Cold Storage or Storage roots are sent only during
                    // cold-storage runs.
                    if (item.Key.StartsWith("Cold Storage") || item.Key.StartsWith("Storage"))
                    {
                        if (!_RestoreWorker.bIsColdStorageRestore)
                            continue;
                    }
                    {
                        string path = item.Key;
                        // Whether the machine is a Mac is read from the worker's machine info; Mac
                        // paths are hashed with HashGenerator and all others with
                        // Platform.ComputeHashEx.
                        bool isMac = (_RestoreWorker.GetMachineInfo().Flags & MachineInfo.FlagsNumbers.IsMac) == MachineInfo.FlagsNumbers.IsMac;
                        if (!item.Value) //the parameter in the dictionary
                        {
                            // File hashes go out only on page 0; later pages of a file batch send
                            // no file entries.
                            if (_Index == 0)
                            {
                                // Example: C:\Docs\a.txt becomes C/Docs/a.txt before hashing, the
                                // same form used for the AlternativeNames keys; a cold-storage
                                // path also loses a leading Cold Storage/.
                                path = path.Replace('\\', '/');
                                path = path.Replace(":", "");
                                if (_RestoreWorker.bIsColdStorageRestore && path.StartsWith("Cold Storage/"))
                                {
                                    path = path.Remove(0, "Cold Storage/".Length);
                                }
                                ulong hashid = isMac ? HashGenerator.sComputeHashForString(path, isMac) : Platform.ComputeHashEx(path);
                                bXML.Append("<File><![CDATA[" + hashid + "]]></File>");
                            }
                        }
                        else
                        {
                            bool empty = false;
                            path = path.Replace('\\', '/');
                            path = path.Replace(":", "");
                            if (_RestoreWorker.bIsColdStorageRestore)
                            {
                                if (path.StartsWith("Cold Storage/"))
                                {
                                    path = path.Remove(0, "Cold Storage/".Length);
                                }
                                else if (String.Compare("Cold Storage", path, true) == 0 || String.Compare("Storage", path, true) == 0)
                                {
                                    empty = true;
                                }
                            }
                            string hashid = isMac ? HashGenerator.sComputeHashForString(path, isMac).ToString() : Platform.ComputeHashEx(path).ToString();
                            bXML.Append("<File><![CDATA[" + (empty ? "0" : hashid) + "]]></File>");
                        }
                    }
                }


                bXML.Append("</Files>");
                bXML.Append("</Settings></Root>");

                xeClientXml.InnerXml = bXML.ToString();
                xeActionNode.AppendChild(xeClientXml);
            }
            catch (Exception ex)
            {
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("ListVersionsForDownload --- sCreateListMachinesActionXML Exception ::: " + ex.Message, GenieLog.LogActionStatus.WARNING, GenieLog.LogActionType.Security);
            }
            return xDocRet;
        }

        /// <summary>
        /// Accepts every policy node.
        /// </summary>
        public override bool bComparePolicy(XmlNode xNodeData)
        {
            return true;
        }

        #region Delegates

        public delegate void ListDownloadFilesCompleteDelegate(DalvoniaErrorCodes code, RestoreWorkers worker);

        public delegate void ListDownloadFilesErrorDelegate(DalvoniaErrorCodes code);

        public delegate void ListDownloadFilesProgressDelegate(long nTotalFilesProcessed);
        /// <summary>
        /// Matches both vSendOnlineHandlerRequestWithType and vSendStartHandlerRequest, so
        /// _delSendReq can point at either one.
        /// </summary>
        delegate void SendRequestDel(MachineInfo info, bool isFolder);
        #endregion
    }
}
