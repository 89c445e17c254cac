/*
 * Backs up one source file per call by copying its bytes, or writing them as a single-entry
 * deflate zip that can be AES-256 encrypted, into a destination folder, and then writing a
 * descriptor XML. Each processing method holds an instance lock and chooses between copy and zip
 * through CompressFile. It then loops: read a chunk into the shared buffer, signal the hash thread
 * when hashing is on, write the chunk, check free disk space, report progress, and wait until that
 * chunk is hashed. bSetSettings must run first, because buffer size, destination, encryption and
 * the disk limit come only from it. vPause and vAbortFile set flags that the loop reads before
 * each chunk.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using DalvoniaSharedLib;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{

    class FileCompressor : IBackupPlugin
    {

        #region Data Members
        /// <summary>
        /// Free-space floor for bDiskOutOfSpace, in bytes. The default is 500 × 1024² = 524,288,000
        /// (500 MiB). bSetSettings replaces it with the DiskSpaceLimit setting.
        /// </summary>
        private long lDiskSpaceLimit = Convert.ToInt64(500 * (uint)Math.Pow(1024, 2));   // in bytes

        /// <summary>
        /// Held for a whole processing call, so one instance handles one file at a time. vPause,
        /// vResume and vAbortFile do not take it, which lets them change the stop flags while a
        /// copy is running inside the lock.
        /// </summary>
        private object oFileProcessingLock = new object();
        /// <summary>
        /// Chunk size for every read, for the shared buffer and for the FileStream buffers. Only
        /// bSetSettings assigns it, so it has to run before any file is processed.
        /// </summary>
        private int nCopyBufferSize;
        /// <summary>
        /// MD5 of the bytes read, as text. The hash thread writes it after the final block. It is
        /// cleared at the start of each file and by vStopHashThread. The Hash property and
        /// bGenerateMetaDataFile both treat an empty value as "no hash".
        /// </summary>
        private string sHash = String.Empty;
        /// <summary>
        /// Set from outside through the interface setters. The getters throw until a non-empty
        /// value has been stored, and nothing in this class fills these two hashes itself.
        /// </summary>
        private string sSmallThumbnailHash = String.Empty;
        private string sLargeThumbnailHash = String.Empty;
        /// <summary>
        /// Folder that every destination name is combined with. Its drive root is also the drive
        /// whose free space bDiskOutOfSpace measures.
        /// </summary>
        private string sDestinationFolderPath;
        /// <summary>
        /// When true, the destination keeps the source file name. Otherwise it is the caller's
        /// destination name plus an extension. Under CES it is a sequence number and this flag is
        /// not consulted.
        /// </summary>
        private bool bPreserveSourceFileName;
        /// <summary>
        /// File currently being processed. Each call sets it at entry and nulls it in its outermost
        /// finally, so vAbortFile can only match while a call is running. The descriptor builder
        /// and streamCompressFile take sizes, dates and names from it.
        /// </summary>
        private FileInfo fsiSourceFile;
        private int nCompressionLevel;
        /// <summary>
        /// Drives AES-256 on the zip entry. Through CompressFile it also makes files compress when
        /// they would otherwise be copied, since encryption is applied only through the zip entry.
        /// It is copied into the descriptor's IsEncrypted flag.
        /// </summary>
        private bool bIsEncrypted;
        /// <summary>
        /// Password used for CES zips when bZipEncrypt stayed false, for example when the input is
        /// the temp zip made by streamCompressFile. Every other encrypted entry takes the online
        /// settings password.
        /// </summary>
        private string sEncryptionPassWord;
        /// <summary>
        /// Chunk buffer shared by the reading loop and the hash thread. It is reallocated at each
        /// loop start and by streamCompressFile, which is why any hash thread left waiting is ended
        /// by vStopHashThread before the next file.
        /// </summary>
        private byte[] buffer;
        /// <summary>
        /// MD5 accumulator passed to the hash thread as its start argument.
        /// sCalculateEncryptedFileHash later replaces it with a fresh one for the finished output;
        /// callers invoke it only after the copy's hash thread has been joined.
        /// </summary>
        private HashGenerator oHashGenerator;
        /// <summary>
        /// Thread running vCalculateFileHash for the current file. It exists only when
        /// bCompressOnly is false. vStopHashThread checks whether it is still alive.
        /// </summary>
        private Thread oHashClculatorThread;
        /// <summary>
        /// Static, so shared by every FileCompressor instance, while oFileProcessingLock belongs to
        /// one instance. bIsFinalBlock and nBytesRead describe the chunk now in buffer. The two
        /// events form the handshake: mreBufferRead says a chunk is ready, and mreHashCalculated
        /// says the hash thread has finished with it.
        /// </summary>
        private static volatile bool bIsFinalBlock = false;
        private static int nBytesRead = 0;
        /// <summary>
        /// Both events start unsignalled. Each hashed run resets both before its thread starts, so
        /// a signal left over from an earlier file cannot release a wait early.
        /// </summary>
        private static readonly AutoResetEvent mreHashCalculated = new AutoResetEvent(false);
        private static readonly AutoResetEvent mreBufferRead = new AutoResetEvent(false);
        /// <summary>
        /// Set by vPause and vAbortFile and cleared by vResume. It is checked before each chunk is
        /// read. While a pause keeps it true, every new call stops at its first chunk.
        /// </summary>
        private bool bOperationPaused;
        /// <summary>
        /// Feeds the descriptor's IsCompressed flag in inverted form. It is true for streamable
        /// types that are copied and for any source of 1024 bytes or less, whichever path the bytes
        /// took.
        /// </summary>
        private bool bIsStreamableFile;
        /// <summary>
        /// Extension rules searched with the lower-cased source extension at the start of every
        /// processing call. They are supplied only through the interface property setter.
        /// </summary>
        private System.Collections.Generic.Dictionary<Dalvonia.DataXMlHandler.FilesExtensionsTypes, Dalvonia.DataXMlHandler.FilesExtensions> DicStreamingRulesExtensionsTypes;
        /// <summary>
        /// Online-file record that bGenerateMetaDataFile rebuilds on every call. The CES paths then
        /// pass it to the CES handler together with the output hash.
        /// </summary>
        private BririRo.OnlineFile oOnlineFile;
        /// <summary>
        /// True only when vAbortFile matched the current file. When the loop stops, it tells an
        /// abort apart from a pause. Each call resets it at entry, and vPause resets it too.
        /// </summary>
        private bool bAbrotFileCalled = false;
        #endregion
        #region Interface Implementation

        public event ReportSpeed ReportedSpeedEvent;

        /// <summary>
        /// Raised after every written chunk with the percentage done and 100 as the maximum. It is
        /// not raised for an empty source, because the first read already ends the loop.
        /// </summary>
        public event ReportProgress ReportedProgressEvent;

        /// <summary>
        /// Raised with the source path, a result code and a flag. On success the flag is true only
        /// for CES files that are block-level or block sources. All failure paths pass false.
        /// </summary>
        public event FileProcessingCompleted FileProcessingCompletedEvent;

        /// <summary>
        /// The copy loops raise this through BeginInvoke for disk shortages, so writing does not
        /// wait for handlers. bSetSettings raises it synchronously.
        /// </summary>
        public event BakupPluginErrorOcurred BakupPluginErrorOcurredEvent;

        /// <summary>
        /// Throws InvalidOperationException until a hash is stored. A hash is stored only when
        /// bCompressOnly is false and a file reached its final block without being stopped.
        /// </summary>
        string IBackupPlugin.Hash
        {
            get
            {
                if (sHash == "")
                    throw (new InvalidOperationException("Hash is not ready"));
                return sHash;
            }
        }

        /// <summary>
        /// Unlike Hash, this value can be set from outside. The getter still throws while the value
        /// is empty.
        /// </summary>
        string IBackupPlugin.SmallThumbnailHash
        {
            get
            {
                if (sSmallThumbnailHash == "")
                    throw (new InvalidOperationException("ThumbnailHash is not ready"));
                return sSmallThumbnailHash;
            }
            set
            {
                sSmallThumbnailHash = value;
            }
        }
        string IBackupPlugin.LargeThumbnailHash
        {
            get
            {
                if (sLargeThumbnailHash == "")
                    throw (new InvalidOperationException("ThumbnailHash is not ready"));
                return sLargeThumbnailHash;
            }
            set
            {
                sLargeThumbnailHash = value;
            }
        }

        /// <summary>
        /// Write-only. The rules are read at the start of each processing call, when the source
        /// extension is looked up.
        /// </summary>
        System.Collections.Generic.Dictionary<Dalvonia.DataXMlHandler.FilesExtensionsTypes, Dalvonia.DataXMlHandler.FilesExtensions> IBackupPlugin.DicStreamingRulesExtensionsTypes
        {
            set
            {
                DicStreamingRulesExtensionsTypes = value;
            }
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Returns true when the file is to be written as a zip entry and false when it is to be
        /// copied raw. With no rule for the extension, only size and encryption matter. With a
        /// rule, an oversized unencrypted file follows bForceCompress alone. Otherwise forcing,
        /// streaming turned off for types without bSkipCompression, non-streamable types, and
        /// thumbnail types whose size needs no thumbnail all lead to compression. A small
        /// streamable type with streaming on, no thumbnail and no forcing reaches the final false
        /// and is copied.
        /// </summary>
        public static bool CompressFile(Dalvonia.DataXMlHandler.FilesExtensions extensionType,System.IO.FileInfo sourceInfo,bool isEncrypted)
        {
            // With MaxFileSizeToCompress at 10 MB, a 4 MB file with no rule compresses. A 20 MB
            // file is copied unless encryption is on, because encryption needs the zip path.
            if (extensionType == null)
                return (sourceInfo.Length <= Settings.GetInstance().MaxFileSizeToCompress || isEncrypted);
            else
            {
                #region if too big to compress and doesn't require encryption ignore the extensionType
                
                // Oversized and unencrypted: the rule's streaming and thumbnail settings are
                // ignored, and only bForceCompress can still send the file through the zip.
                if (sourceInfo.Length > Settings.GetInstance().MaxFileSizeToCompress && !isEncrypted)
                    return extensionType.bForceCompress;
                #endregion
                #region if type force compress then ignore everything else && copy if doesn't need compression ( already compressed )
                if (extensionType.bForceCompress)
                    return true;
                // With streaming disabled in the configuration, any type not marked
                // bSkipCompression compresses.
                if (!Settings.GetInstance()._Configurations.EnableStream && !extensionType.bSkipCompression)
                    return true;
                // Non-streamable types always compress once past the two checks above.
                if (!extensionType.bIsStreamable)
                    return true;
                // A thumbnail type whose size NeedGenerateThumb rejects compresses. One that does
                // need a thumbnail falls through to false and is copied.
                if (extensionType.bGenerateThumbnail && !Settings.NeedGenerateThumb(sourceInfo.Length))
                    return true;
                    #endregion
            }
            return false;
        }
        /// <summary>
        /// Processes a file whose bytes come from a COM stream opened on sVolumePath, while
        /// sFileName supplies the name, size, dates and metadata. It does not consult the CES
        /// setting. The destination path is returned on every exit, even when the file was deleted.
        /// bAborted is true only when a pause, not an abort, stopped the copy.
        /// </summary>
        public string vProcessFile(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, DalvoniaSharedLib.ColdStorageValidator CSVal = null, DalvoniaSharedLib.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oFileProcessingLock)
            {
                try
                {
                    // Zero time makes bDiskOutOfSpace measure free space on the first chunk
                    // instead of waiting for its 10-second interval.
                    dtiCheckFreeSpaceTime = new System.DateTime(0);
                    fsiSourceFile = new System.IO.FileInfo(sFileName);
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;
                    CoreStaticMembers.ologger.LogToFile("BEGIN COMPRESSION  FILE :" + sFileName, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                    // Null when no rule matches. CompressFile then decides by size and encryption
                    // alone.
                    DataXMlHandler.FilesExtensions extensionType = Dalvonia.DataXMlHandler.FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    // bOnlyCopy inverts CompressFile: true writes the raw bytes, false writes a
                    // zip entry.
                    bool bOnlyCopy = !CompressFile(extensionType, fsiSourceFile, bIsEncrypted);
                    if (extensionType != null)
                        bIsStreamableFile = extensionType.bIsStreamable && bOnlyCopy;
                    // Sources of 1024 bytes or less are flagged streamable. That marks their
                    // descriptor as not compressed even when they went through the zip.
                    if (fsiSourceFile.Length <= 1024)
                        bIsStreamableFile = true;
                    // The caller's copy-only request overrides the rule-based choice.
                    // bIsStreamableFile was already set from that earlier choice and keeps it.
                    if (bCopyOnly)
                        bOnlyCopy = true;
                    // No generator is created while bCompressOnly is true, its default. In that
                    // case no hash thread runs and sHash stays empty.
                    if(!bCompressOnly)
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());

                    // With destination folder D:\Backup, sDestination "42" and source report.pdf,
                    // the result is D:\Backup\42.pdf. With bPreserveSourceFileName it is
                    // D:\Backup\report.pdf.
                    String sDestinationFile = System.IO.Path.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiSourceFile.Name : sDestination + fsiSourceFile.Extension);

                    // 1048576 is 1024 × 1024 bytes. Above it no bytes are read and nothing is
                    // hashed: an empty destination file is created, Success is raised, and the
                    // path is returned without a descriptor.
                    if (fsiSourceFile.Length > 1048576)
                    {
                        System.IO.File.Create(sDestinationFile).Close();
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                        bAborted = false;
                        return sDestinationFile;
                    } 

                    System.IO.FileStream oFileStrmOutput = null;
                    System.IO.Stream FileInputStream = null;
                    Xceed.Zip.ReaderWriter.ZipWriter ZipWriter = null;
                    // Cleared before the copy, so a hash from the previous file cannot reach this
                    // file's descriptor.
                    sHash = String.Empty;
                    if (!bCompressOnly)
                    {
                        // Both handshake events are reset before the hash thread exists, so each
                        // starts unsignalled for this file.
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }
                    try
                    {
                        System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                        // The input is a COM stream on the volume path, wrapped as a .NET Stream.
                        // The output is created, or truncated if present, with read-write sharing.
                        DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                        FileInputStream = new ComStreamWrapper(VirtualStream);
                        oFileStrmOutput = new System.IO.FileStream(sDestinationFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, nCopyBufferSize);

                        if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                        {   //The condition is made previously
                            // Zip path. The entry is named with a backslash plus the source name
                            // and deflated at normal level, and its local header is written before
                            // any data.
                            Xceed.Zip.ReaderWriter.ZipItemLocalHeader oLocalHeader = new Xceed.Zip.ReaderWriter.ZipItemLocalHeader();
                            oLocalHeader.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                            oLocalHeader.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                            oLocalHeader.FileName = "\\" + fsiSourceFile.Name;
                            // In this overload, encryption always takes the password from the
                            // online settings, not from the EncryptionPassWord setting.
                            if (bIsEncrypted)
                            {
                                oLocalHeader.EncryptionMethod = Xceed.Zip.EncryptionMethod.Aes256;
                                oLocalHeader.EncryptionPassword = Settings.GetInstance()._OnlineSettings.EncryptionPassword;
                            }
                            // The writer wraps the open output stream. Chunks are added with
                            // WriteItemData, and CloseZipFile finishes the archive after the loop.
                            ZipWriter = new Xceed.Zip.ReaderWriter.ZipWriter(oFileStrmOutput, true);
                            ZipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8; // fix accented characters issue
                            ZipWriter.WriteItemLocalHeader(oLocalHeader);
                        }
                    }
                    #region catches
                    catch (System.IO.FileNotFoundException exDNF)
                    {
                        // FileNotFoundException derives from IOException, so this catch must stay
                        // above the IOException one to be reached. Setup failures close whatever
                        // was opened, report the FileNotFound code and return normally.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exDNF.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        return sDestinationFile;
                    }
                    catch (UnauthorizedAccessException exUE)
                    {
                        // Access failures are reported with the FileNotFound code as well. Unlike
                        // the IOException case below, this catch does not delete the destination.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exUE.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        return sDestinationFile;
                    }
                    catch (System.IO.IOException exIO)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        // The IOException setup catch deletes the destination, which may already
                        // have been created before the failure.
                        vDeleteFailedFile(sDestinationFile);
                        return sDestinationFile;
                    }
                    #endregion
                    try
                    {
                        long lCopiedByte = 0;
                        // A fresh buffer for each file. The hash thread started next reads this
                        // same array.
                        buffer = new byte[nCopyBufferSize];
                        nBytesRead = 0;
                        // Reset after setup because the static end flag is still true from the
                        // previous file's last chunk.
                        bIsFinalBlock = false;
                        if (FileInputStream != null && oFileStrmOutput != null)
                        {
                            if (!bCompressOnly)
                            {
                                // The thread receives the generator as its start argument and then
                                // runs in step with this loop through the two events.
                                oHashClculatorThread = new Thread(new ParameterizedThreadStart(vCalculateFileHash));
                                oHashClculatorThread.Start(oHashGenerator);
                            }
                            while (true)
                            {
                                // Throttle: outside turbo CPU mode, each chunk first sleeps 50 ms.
                                // With a 64 KiB buffer, a 1 MiB file takes 16 chunks, so about 0.8
                                // s of sleep.
                                ThMonitor();
                                // Pause and abort both land here. The partial destination is
                                // closed and deleted, and the finally below ends the hash thread
                                // waiting on mreBufferRead.
                                if (bOperationPaused == true)
                                {
                                    CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                                    // A pause leaves bOperationPaused set and reports bAborted
                                    // true, so later calls also stop at once until vResume. An
                                    // abort reports false and clears the flag, so the next file
                                    // runs.
                                    if (!bAbrotFileCalled)
                                    {
                                        bAborted = true;
                                    }
                                    else
                                    {
                                        bAborted = false;
                                        bOperationPaused = false;
                                    }
                                    try
                                    {
                                        oFileStrmOutput.Close();
                                        FileInputStream.Close();
                                        // Close and delete errors are swallowed here, so stopping
                                        // always returns the destination path.
                                        System.IO.File.Delete(sDestinationFile);
                                    }
                                    catch { }
                                    return sDestinationFile;
                                }
                                // A read of 0 bytes marks the end of input. The final block is
                                // still signalled, so the hash thread can finish the digest before
                                // the loop breaks.
                                nBytesRead = FileInputStream.Read(buffer, 0, buffer.Length);
                                if (nBytesRead <= 0)
                                {
                                    bIsFinalBlock = true;
                                }
                                if (!bCompressOnly)
                                {
                                    // Set only after nBytesRead and bIsFinalBlock are stored, so
                                    // the hash thread sees this chunk's length and end flag when
                                    // it wakes.
                                    mreBufferRead.Set();
                                }
                                if (bIsFinalBlock == true)
                                {
                                    // At end of input the loop leaves without waiting for
                                    // mreHashCalculated. The Join after the loop covers that last
                                    // step.
                                    break;
                                }
                                

                                if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                                {
                                //The condition is made previously
                                    ZipWriter.WriteItemData(buffer, 0, nBytesRead);
                                }
                                else
                                {
                                    // The copy path writes the chunk exactly as read. The hash
                                    // thread may be reading the same buffer concurrently, and
                                    // neither side changes it until the wait below.
                                    oFileStrmOutput.Write(buffer, 0, nBytesRead);
                                }
                                lCopiedByte += nBytesRead;
                                
                                // Checked after the write, so the chunk just written is on disk
                                // already. A real measurement happens at most once per 10 seconds.
                                if (bDiskOutOfSpace(false))
                                {
                                    CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                    // BeginInvoke raises the error asynchronously. The partial
                                    // output is then closed, deleted and reported with the
                                    // FileNotFound code, and the method returns with bAborted
                                    // false.
                                    BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, "DISK FUll", null, null);
                                    if (oFileStrmOutput != null)
                                        oFileStrmOutput.Close();
                                    if (FileInputStream != null)
                                        FileInputStream.Close();
                                    oFileStrmOutput = null;
                                    FileInputStream = null;
                                    CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                    System.IO.File.Delete(sDestinationFile);
                                    CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                    FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                                    bAborted = false;
                                    return sDestinationFile;
                                }
                                // A 262,144-byte file with a 65,536-byte buffer reports 25, 50, 75
                                // and then 100.
                                ReportedProgressEvent(fsiSourceFile.FullName, ((double)lCopiedByte / ((double)fsiSourceFile.Length)) * 100, 100);
                                if (!bCompressOnly)
                                {
                                    // Waits until the hash thread has consumed this chunk, because
                                    // the next Read overwrites the shared buffer.
                                    mreHashCalculated.WaitOne();
                                }
                            }
                        }

                        // Closing the zip writes the archive's trailing records before the output
                        // stream is closed.
                        if (ZipWriter != null)
                            ZipWriter.CloseZipFile();
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        if (!bCompressOnly)
                        {
                            // Join returns once the hash thread has stored sHash, which the
                            // descriptor below needs.
                            oHashClculatorThread.Join();
                        }
                        // Raw copies are checked with VerifyNormalCopyResult. A mismatch throws
                        // into the generic catch, which deletes the output and reports
                        // ExceptionOccurred.
                        if (bOnlyCopy && !StaticHelpers.VerifyNormalCopyResult(fsiSourceFile.FullName, sDestinationFile))
                        {
                            throw new Exception("File did not copy successfully, size mismatch detected");
                        }

                        // Success is raised here only when the descriptor was written.
                        // bGenerateMetaDataFile raises its own event when it fails with an
                        // exception, and raises none when it returns false for a missing hash.
                        if (bGenerateMetaData)
                        {
                            bool zBIsColdStorage = false;
                            if (CSVal != null)
                            {
                                // Cold-storage status comes from the validator and is then passed
                                // through the settings check before it reaches the descriptor
                                // flags.
                                zBIsColdStorage = CSVal.IsColdStorageFile(fsiSourceFile.FullName);
                                zBIsColdStorage = Settings.ValidateColdStorageitem(zBIsColdStorage);
                            }
                            if (bGenerateMetaDataFile(sDestinationFile + ".gsxml", false, "", zBIsColdStorage, null, OCRVal))
                                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                        }
                        else
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                        bAborted = false;

                    }

                    #region catches

                    catch (System.IO.IOException IOEx)
                    {
                        // The low 16 bits of an HRESULT hold the Win32 error code, so 0x80070070 &
                        // 0xFFFF gives 0x70 (112). Codes 39 and 112 are the Win32 handle-disk-full
                        // and disk-full errors, and they also raise the error event.
                        long hr = System.Runtime.InteropServices.Marshal.GetHRForException(IOEx) & ((1 << 16) - 1);
                        if ((hr == 39) || (hr == 0x70))
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiSourceFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            try
                            {
                                if (oFileStrmOutput != null)
                                    oFileStrmOutput.Close();
                                if (FileInputStream != null)
                                    FileInputStream.Close();
                                oFileStrmOutput = null;
                                FileInputStream = null;
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                System.IO.File.Delete(sDestinationFile);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            }
                            catch { }
                            BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, IOEx.Message, null, null);

                        }
                        // Every IOException, whether disk-full or not, reports FileNotFound, is
                        // logged, and has its output removed.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);

                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + IOEx.Message, IOEx);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        oFileStrmOutput = null;
                        FileInputStream = null;
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including the size-mismatch throw above, reports
                        // ExceptionOccurred and removes the output.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.ExceptionOccurred, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + ex.Message, ex);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        oFileStrmOutput = null;
                        FileInputStream = null;
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    #endregion
                    finally
                    {
                        // A pause, abort or failure leaves the hash thread waiting for a chunk.
                        vStopHashThread();
                        // Closes whatever the paths above left referenced, whichever route led
                        // here.
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        oFileStrmOutput = null;
                        FileInputStream = null;
                        CoreStaticMembers.ologger.LogToFile("END COMPRESSION  FILE :" + sFileName, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                    }
                    // Reached after success and after the two late catches. The destination path
                    // is returned even when the file was deleted.
                    return sDestinationFile;
                }
                finally
                {
                    // Clearing the current file closes the window in which vAbortFile can match
                    // it.
                    fsiSourceFile = null;
                }
            }
        }
        /// <summary>
        /// Processes a file described by CompressorFileInfo. fsiSourceFile comes from
        /// sOriginalFilePath and supplies name, size and metadata. The bytes come from
        /// sVolumeSource, or from SourceFileInfo when that is empty. Under CES the output is always
        /// a zip and always encrypted, is named by a sequence number, and an unencrypted source is
        /// zipped to a temp file first. string.Empty is returned only when no input stream could be
        /// opened.
        /// </summary>
        public string vProcessFile(CompressorFileInfo file, string sDestinationPath, bool bGenerateMetaData, out bool bAborted, DalvoniaSharedLib.ColdStorageValidator CSVal = null, DalvoniaSharedLib.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oFileProcessingLock)
            {
                try
                {
                    dtiCheckFreeSpaceTime = new System.DateTime(0);
                    fsiSourceFile = new System.IO.FileInfo(file.sOriginalFilePath);
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;
                    // When sVolumeSource holds a path, the bytes are read from it, while
                    // sOriginalFilePath still names the file in logs, events and the descriptor.
                    String sSourceFilePath = String.IsNullOrEmpty(file.sVolumeSource) ? file.SourceFileInfo.FullName : file.sVolumeSource;
                    CoreStaticMembers.ologger.LogToFile("BEGIN COMPRESSION  FILE :" + file.sOriginalFilePath, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                    DataXMlHandler.FilesExtensions extensionType = Dalvonia.DataXMlHandler.FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    bool bOnlyCopy = !CompressFile(extensionType, fsiSourceFile, bIsEncrypted);
                    if (extensionType != null)
                        bIsStreamableFile = extensionType.bIsStreamable && bOnlyCopy;
                    if (fsiSourceFile.Length <= 1024)
                        bIsStreamableFile = true;
                    if (bCopyOnly)
                        bOnlyCopy = true;
                    long lDestSequence = 0;
                    // CES overrides both the rules and bCopyOnly: the output is always a zip,
                    // named by the next sequence number from the CES handler.
                    bool bCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                    if (bCESEnabled)
                    {
                        bOnlyCopy = false;
                        lDestSequence = CoreStaticMembers.oCSHandler.FileSequeceONHD;
                    }
                    if (!bCompressOnly)
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                    String sDestinationFile = string.Empty;
                    if (!bCESEnabled)
                    {
                        // A custom extension on the file info replaces the source extension in the
                        // destination name.
                        sDestinationFile = System.IO.Path.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiSourceFile.Name : sDestinationPath + (!string.IsNullOrEmpty(file.sCustomExtension) ? file.sCustomExtension : fsiSourceFile.Extension));
                        // Without CES and over 1 MiB, no bytes are read. A descriptor is
                        // attempted, which can succeed only for block-level files since there is
                        // no hash. An empty destination is then created and returned.
                        if (fsiSourceFile.Length > 1048576)
                        {
                            // Nothing is hashed here, so the descriptor carries no hash of an earlier file.
                            sHash = String.Empty;
                            if (bGenerateMetaData)
                            {
                                bool zBIsColdStorage = false;
                                if (CSVal != null)
                                {
                                    zBIsColdStorage = CSVal.IsColdStorageFile(fsiSourceFile.FullName);
                                    zBIsColdStorage = Settings.ValidateColdStorageitem(zBIsColdStorage);
                                }
                                string zSMetaDataFileName = string.Empty;
                                if (bCESEnabled)
                                    zSMetaDataFileName = System.IO.Path.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, System.IO.Path.GetFileName(sDestinationPath)) + ".gsxml";
                                else
                                    zSMetaDataFileName = sDestinationFile + ".gsxml";
                                if (bGenerateMetaDataFile(zSMetaDataFileName, false, "", zBIsColdStorage, file, OCRVal))
                                {
                                    if (bCESEnabled)
                                    {
                                        string sEncryptedFileHash = sCalculateEncryptedFileHash(sDestinationFile);
                                        CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(zSMetaDataFileName, sEncryptedFileHash, lDestSequence, file.sOriginalFilePath, sFileIDFromServer, oOnlineFile);
                                        // The completion flag is true for block-level or
                                        // block-source files and false for ordinary ones.
                                        bool EmptyCheckSum = true;
                                        if (!file.bIsBlockSource && !file.bIsBlockLevel)
                                        {
                                            EmptyCheckSum = false;
                                        }
                                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, EmptyCheckSum);
                                    }
                                    else
                                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                                }
                            }
                            else
                                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                            System.IO.File.Create(sDestinationFile).Close();
                            bAborted = false;
                            return sDestinationFile;
                        }
                    }
                    else
                    {
                        // Under CES the destination is the bare sequence number, with no
                        // extension, inside the destination folder. Its parent folder is created
                        // when missing, and any error while doing so is ignored.
                        sDestinationFile = System.IO.Path.Combine(sDestinationFolderPath, lDestSequence.ToString());
                        try
                        {
                            if (!System.IO.Directory.Exists(System.IO.Directory.GetParent(sDestinationFile).FullName))
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Directory.GetParent(sDestinationFile).FullName);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                    System.IO.FileStream fsOutput = null;
                    System.IO.Stream FileInputStream = null;
                    Xceed.Zip.ReaderWriter.ZipWriter ZipWriter = null;
                    System.IO.FileStream StreamedZipInputFile = null;
                    sHash = String.Empty;
                    if (!bCompressOnly)
                    {
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }
                    // Selects the online-settings password for the zip entry. It is set only when
                    // a CES source is read directly because encryption is on.
                    bool bZipEncrypt = false;
                    try
                    {
                        // There are three input routes. Without CES, the source is read directly.
                        // Under CES with encryption, it is read directly and encrypted with the
                        // online password. Under CES without encryption, the source is zipped to a
                        // temp file and that file is read back, so the destination holds a zip of
                        // a zip, encrypted with EncryptionPassWord.
                        if (!bCESEnabled)
                        {
                            System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                            DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sSourceFilePath, 32u, ref VirtualStream);
                            FileInputStream = new ComStreamWrapper(VirtualStream);
                        }
                        else if (bIsEncrypted)
                        {
                            System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                            DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sSourceFilePath, 32u, ref VirtualStream);
                            FileInputStream = new ComStreamWrapper(VirtualStream);
                            bZipEncrypt = true;
                        }
                        else
                        {
                            // streamCompressFile uses the shared buffer and end flag, and the loop
                            // below resets both before reading. It returns null after a pause, a
                            // disk shortage or an error, which sends this call into the no-input
                            // branch.
                            StreamedZipInputFile = streamCompressFile(sSourceFilePath, file.sOriginalFilePath);
                        }
                        fsOutput = new System.IO.FileStream(sDestinationFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, nCopyBufferSize);
                        if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                        {   //The condition is made previously
                            Xceed.Zip.ReaderWriter.ZipItemLocalHeader oLocalHeader = new Xceed.Zip.ReaderWriter.ZipItemLocalHeader();
                            oLocalHeader.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                            oLocalHeader.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                            oLocalHeader.FileName = "\\" + fsiSourceFile.Name;

                            // Non-short-circuit | on two booleans: under CES every zip entry is
                            // encrypted, even with IsEncrypted off.
                            if (bIsEncrypted | bCESEnabled)
                            {
                                oLocalHeader.EncryptionMethod = Xceed.Zip.EncryptionMethod.Aes256;
                                oLocalHeader.EncryptionPassword = bZipEncrypt ? Settings.GetInstance()._OnlineSettings.EncryptionPassword : sEncryptionPassWord;
                            }
                            ZipWriter = new Xceed.Zip.ReaderWriter.ZipWriter(fsOutput, true);
                            ZipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8; // fix accented chars issue
                            ZipWriter.WriteItemLocalHeader(oLocalHeader);
                        }
                    }
                    #region catches
                    catch (System.IO.FileNotFoundException exDNF)
                    {
                        // Here the event is raised before logging. Otherwise these setup catches
                        // behave like the first overload's.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exDNF.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        return sDestinationFile;
                    }
                    catch (UnauthorizedAccessException exUE)
                    {
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exUE.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        return sDestinationFile;
                    }
                    catch (System.IO.IOException exIO)
                    {
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        vDeleteFailedFile(sDestinationFile);
                        return sDestinationFile;
                    }
                    #endregion
                    try
                    {
                        long lCopiedByte = 0;
                        buffer = new byte[nCopyBufferSize];
                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        // Either input is enough. When both are null, as after a failed
                        // streamCompressFile, the else branch reports FileNotFound and returns
                        // string.Empty with bAborted true.
                        if ((FileInputStream != null || StreamedZipInputFile != null))
                        {
                            if (fsOutput != null)
                            {
                                if (!bCompressOnly)
                                {
                                    // The thread hashes whatever this loop reads. For the temp-zip
                                    // route that means the zip bytes, not the source bytes.
                                    oHashClculatorThread = new Thread(new ParameterizedThreadStart(vCalculateFileHash));
                                    oHashClculatorThread.Start(oHashGenerator);
                                }
                                while (true)
                                {
                                    // Sleeps 50 ms per chunk outside turbo mode before the pause
                                    // check, so a pause takes effect at the next chunk boundary.
                                    ThMonitor();
                                    if (bOperationPaused == true)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                                        // Same pause and abort rule as the volume overload. The
                                        // temp zip stream is closed here too, and the finally
                                        // deletes its file.
                                        if (!bAbrotFileCalled)
                                        {
                                            bAborted = true;
                                        }
                                        else
                                        {
                                            bAborted = false;
                                            bOperationPaused = false;
                                        }
                                        try
                                        {
                                            fsOutput.Close();
                                            if (FileInputStream != null)
                                                FileInputStream.Close();
                                            if (StreamedZipInputFile != null)
                                                StreamedZipInputFile.Close();
                                            System.IO.File.Delete(sDestinationFile);
                                        }
                                        catch { }
                                        return sDestinationFile;
                                    }
                                    // Reads from whichever input was opened. Exactly one of the
                                    // two is non-null here.
                                    if (FileInputStream != null)
                                    {
                                        nBytesRead = FileInputStream.Read(buffer, 0, buffer.Length);
                                    }
                                    else
                                    {
                                        nBytesRead = StreamedZipInputFile.Read(buffer, 0, buffer.Length);
                                    }
                                    if (nBytesRead <= 0)
                                    {
                                        bIsFinalBlock = true;
                                    }
                                    if (!bCompressOnly)
                                    {
                                        mreBufferRead.Set();
                                    }
                                    if (bIsFinalBlock == true)
                                    {
                                        break;
                                    }
                                    if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                                    {
                                        //The condition is made previously
                                        ZipWriter.WriteItemData(buffer, 0, nBytesRead);
                                    }
                                    else
                                    {
                                        fsOutput.Write(buffer, 0, nBytesRead);
                                    }
                                    lCopiedByte += nBytesRead;
                                    // On a disk shortage the temp zip stream is closed here, and
                                    // the finally below still deletes its file, because
                                    // StreamedZipInputFile keeps its reference.
                                    if (bDiskOutOfSpace(false))
                                    {
                                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, "DISK FUll", null, null);
                                        if (fsOutput != null)
                                            fsOutput.Close();
                                        if (FileInputStream != null)
                                            FileInputStream.Close();
                                        if (StreamedZipInputFile != null)
                                            StreamedZipInputFile.Close();
                                        fsOutput = null;
                                        FileInputStream = null;
                                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        System.IO.File.Delete(sDestinationFile);
                                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                                        bAborted = false;
                                        return sDestinationFile;
                                    }
                                    // The percentage is measured against the original source size.
                                    // When the temp zip is being read, it counts the zip's bytes
                                    // instead, so the last value need not be 100.
                                    ReportedProgressEvent(fsiSourceFile.FullName, ((double)lCopiedByte / (double)fsiSourceFile.Length) * 100, 100);
                                    if (!bCompressOnly)
                                    {
                                        mreHashCalculated.WaitOne();
                                    }
                                }
                            }
                        }
                        else
                        {
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                            CoreStaticMembers.ologger.LogToFile("Exception while Copying ... one of the readers /writers ins NULL", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                            if (fsOutput != null)
                                fsOutput.Close();
                            if (FileInputStream != null)
                                FileInputStream.Close();
                            if (StreamedZipInputFile != null)
                                StreamedZipInputFile.Close();
                            bAborted = true;
                            return string.Empty;
                        }
                        if (ZipWriter != null)
                            ZipWriter.CloseZipFile();
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        if (StreamedZipInputFile != null)
                            StreamedZipInputFile.Close();
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread.Join();
                        }
                        // Only raw copies are verified. Under CES there are none, because
                        // bOnlyCopy was forced false.
                        if (bOnlyCopy && !StaticHelpers.VerifyNormalCopyResult(fsiSourceFile.FullName, sDestinationFile))
                        {
                            throw new Exception("File did not copy successfully, size mismatch detected");
                        }
                        if (bGenerateMetaData)
                        {
                            bool zBIsColdStorage = false;
                            if (CSVal != null)
                            {
                                zBIsColdStorage = CSVal.IsColdStorageFile(fsiSourceFile.FullName);
                                zBIsColdStorage = Settings.ValidateColdStorageitem(zBIsColdStorage);
                            }
                            string zSMetaDataFileName = string.Empty;
                            // CES descriptors go to the dedup temp folder under the file-name part
                            // of sDestinationPath; others go beside the output. For example,
                            // sDestinationPath "x\42" becomes DeDupTempFolderPath\42.gsxml.
                            if (bCESEnabled)
                                zSMetaDataFileName = System.IO.Path.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, System.IO.Path.GetFileName(sDestinationPath)) + ".gsxml";
                            else
                                zSMetaDataFileName = sDestinationFile + ".gsxml";
                            if (bGenerateMetaDataFile(zSMetaDataFileName, false, "", zBIsColdStorage, file, OCRVal))
                            {
                                if (bCESEnabled)
                                {
                                    // The CES handler receives the uppercase MD5 of the finished
                                    // encrypted output, read back from disk, with the sequence
                                    // number, the original path, the server ID and the online
                                    // record that bGenerateMetaDataFile just filled.
                                    string sEncryptedFileHash = sCalculateEncryptedFileHash(sDestinationFile);
                                    CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(zSMetaDataFileName, sEncryptedFileHash, lDestSequence, file.sOriginalFilePath, sFileIDFromServer, oOnlineFile);
                                    bool EmptyCheckSum = true;
                                    if (!file.bIsBlockSource && !file.bIsBlockLevel)
                                    {
                                        EmptyCheckSum = false;
                                    }
                                    FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, EmptyCheckSum);
                                }
                                else
                                    FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                            }
                        }
                        else
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                        bAborted = false;

                    }

                    #region catches

                    catch (System.IO.IOException IOEx)
                    {
                        // The same disk-full test as above: the low word of the HRESULT must be
                        // Win32 code 39 or 112.
                        long hr = System.Runtime.InteropServices.Marshal.GetHRForException(IOEx) & ((1 << 16) - 1);
                        if ((hr == 39) || (hr == 0x70))
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiSourceFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            try
                            {
                                if (fsOutput != null)
                                    fsOutput.Close();
                                if (FileInputStream != null)
                                    FileInputStream.Close();
                                if (StreamedZipInputFile != null)
                                    StreamedZipInputFile.Close();
                                fsOutput = null;
                                FileInputStream = null;
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                System.IO.File.Delete(sDestinationFile);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            }
                            catch { }
                            BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, IOEx.Message, null, null);
                        }
                        // Reported as FileNotFound whether or not the disk was full. The
                        // destination is then removed by vDeleteFailedFile.
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);

                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + IOEx.Message, IOEx);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        fsOutput = null;
                        FileInputStream = null;
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    catch (Exception ex)
                    {
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.ExceptionOccurred, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + ex.Message, ex);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        fsOutput = null;
                        FileInputStream = null;
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    #endregion
                    finally
                    {
                        // A pause, abort or failure leaves the hash thread waiting for a chunk.
                        vStopHashThread();
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        // The temp zip exists only when streamCompressFile succeeded. Its path is
                        // rebuilt from CESTempFolder and the hash of the same source path, and it
                        // must match the name streamCompressFile used.
                        if (StreamedZipInputFile != null)
                        {
                            StreamedZipInputFile.Close();
                            System.IO.File.Delete(Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(sSourceFilePath).ToString());
                        }
                        fsOutput = null;
                        FileInputStream = null;
                        StreamedZipInputFile = null;
                        CoreStaticMembers.ologger.LogToFile("END COMPRESSION  FILE :" + file.sOriginalFilePath, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                    }

                    return sDestinationFile;
                }
                finally
                {
                    fsiSourceFile = null;
                }
            }
        }

        /// <summary>
        /// Processes a local file read directly through FileStream with sequential-scan reads.
        /// fsiFile has to be a FileInfo: any other FileSystemInfo fails the cast below, and that
        /// exception leaves the method. Setup failures and pauses return string.Empty here, unlike
        /// the volume overload.
        /// </summary>
        public string vProcessFile(System.IO.FileSystemInfo fsiFile, string sDestination, bool bGenerateMetaData, out bool bAborted, DalvoniaSharedLib.ColdStorageValidator CSVal = null, DalvoniaSharedLib.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oFileProcessingLock)
            {
                try
                {
                    dtiCheckFreeSpaceTime = new System.DateTime(0);
                    // Both the cast and the rest of the setup sit in a try that has only a
                    // finally, so exceptions here go to the caller after fsiSourceFile is cleared.
                    fsiSourceFile = (System.IO.FileInfo)fsiFile;
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;
                    CoreStaticMembers.ologger.LogToFile("BEGIN COMPRESSION  FILE :" + fsiFile.FullName, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                    DataXMlHandler.FilesExtensions extensionType = Dalvonia.DataXMlHandler.FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    bool bOnlyCopy = !CompressFile(extensionType, fsiSourceFile, bIsEncrypted);
                    if (extensionType != null) bIsStreamableFile = extensionType.bIsStreamable && bOnlyCopy;
                    if (fsiSourceFile.Length <= 1024) bIsStreamableFile = true;
                    if (bCopyOnly) bOnlyCopy = true;
                    long lDestSequence = 0;
                    // CES settings are read once per call. They turn off raw copying and take the
                    // next sequence number from the CES handler.
                    bool bCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                    if (bCESEnabled)
                    {
                        bOnlyCopy = false;
                        lDestSequence = CoreStaticMembers.oCSHandler.FileSequeceONHD;
                    }

                    if (!bCompressOnly)
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                    String sDestinationFile = string.Empty;
                    if (!bCESEnabled)
                    {
                        // Unlike the CompressorFileInfo overload, the extension always comes from
                        // the source file.
                        sDestinationFile = System.IO.Path.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiFile.Name : sDestination + fsiFile.Extension);

                        if (fsiSourceFile.Length > 1048576)
                        {
                            System.IO.File.Create(sDestinationFile).Close();
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                            bAborted = false;
                            return sDestinationFile;
                        }
                    }
                    else
                    {
                        sDestinationFile = System.IO.Path.Combine(sDestinationFolderPath, lDestSequence.ToString());
                        try
                        {
                            if (!System.IO.Directory.Exists(System.IO.Directory.GetParent(sDestinationFile).FullName))
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Directory.GetParent(sDestinationFile).FullName);
                            }
                        }
                        catch (Exception)
                        { }
                    }
                    System.IO.FileStream fsOutput = null;
                    System.IO.FileStream InputFile = null;
                    Xceed.Zip.ReaderWriter.ZipWriter ZipWriter = null;
                    System.IO.FileStream StreamedZipInputFile = null;
                    sHash = String.Empty;
                    if (!bCompressOnly)
                    {
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }
                    bool bZipEncrypt = false;
                    try
                    {
                        // Without CES the file is read directly. Under CES with a rule: when
                        // streaming is off, the type has no thumbnail, or its size needs none, the
                        // file is read directly with the online password. When streaming is on and
                        // a thumbnail is needed, it is read directly with EncryptionPassWord. With
                        // no rule, encryption reads directly, and anything else goes through the
                        // temp zip.
                        if (!bCESEnabled)
                        {
                            InputFile = new System.IO.FileStream(fsiFile.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nCopyBufferSize, System.IO.FileOptions.SequentialScan);
                        }
                        else if (extensionType != null)
                        {
                            if (!Settings.GetInstance()._Configurations.EnableStream || !extensionType.bGenerateThumbnail || !Settings.NeedGenerateThumb(fsiSourceFile.Length))
                            {
                                InputFile = new System.IO.FileStream(fsiFile.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nCopyBufferSize, System.IO.FileOptions.SequentialScan);
                                bZipEncrypt = true;
                            }
                            else if ((extensionType.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length)) || extensionType.bIsStreamable)
                            {
                                InputFile = new System.IO.FileStream(fsiFile.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nCopyBufferSize, System.IO.FileOptions.SequentialScan);
                            }
                            else if (bIsEncrypted)
                            {
                                InputFile = new System.IO.FileStream(fsiFile.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nCopyBufferSize, System.IO.FileOptions.SequentialScan);
                                bZipEncrypt = true;
                            }
                            else
                            {
                                StreamedZipInputFile = streamCompressFile(fsiFile.FullName);
                            }
                        }
                        else if (bIsEncrypted)
                        {
                            InputFile = new System.IO.FileStream(fsiFile.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nCopyBufferSize, System.IO.FileOptions.SequentialScan);
                            bZipEncrypt = true;
                        }
                        else
                        {
                            StreamedZipInputFile = streamCompressFile(fsiFile.FullName);
                        }
                        // The output is created only after the input route succeeded. A throw from
                        // a FileStream constructor above skips it and lands in the setup catches.
                        fsOutput = new System.IO.FileStream(sDestinationFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, nCopyBufferSize);
                         if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                        {   //The condition is made previously
                            Xceed.Zip.ReaderWriter.ZipItemLocalHeader oLocalHeader = new Xceed.Zip.ReaderWriter.ZipItemLocalHeader();
                            oLocalHeader.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                            oLocalHeader.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                            oLocalHeader.FileName = "\\" + fsiFile.Name;
                            // Under CES every zip entry is encrypted. The password is the online
                            // one when bZipEncrypt was set, and EncryptionPassWord otherwise.
                            if (bIsEncrypted | bCESEnabled)
                            {
                                oLocalHeader.EncryptionMethod = Xceed.Zip.EncryptionMethod.Aes256;

                                oLocalHeader.EncryptionPassword = bZipEncrypt ? Settings.GetInstance()._OnlineSettings.EncryptionPassword : sEncryptionPassWord;
                            }
                            ZipWriter = new Xceed.Zip.ReaderWriter.ZipWriter(fsOutput, true);
                            ZipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8; // fix accented chars issue
                            ZipWriter.WriteItemLocalHeader(oLocalHeader);
                        }
                    }
                    #region catches
                    catch (System.IO.FileNotFoundException exDNF)
                    {
                        FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exDNF.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (InputFile != null)
                            InputFile.Close();
                        bAborted = false;
                        // Setup failures return string.Empty here, so callers of this overload can
                        // tell them from a written destination by the empty result.
                        return string.Empty;
                    }
                    catch (UnauthorizedAccessException exUE)
                    {
                        FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exUE.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (InputFile != null)
                            InputFile.Close();
                        bAborted = false;
                        return string.Empty;
                    }
                    catch (System.IO.IOException exIO)
                    {
                        FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (InputFile != null)
                            InputFile.Close();
                        bAborted = false;
                        vDeleteFailedFile(sDestinationFile);
                        return string.Empty;
                    }
                    #endregion
                    try
                    {
                        long lCopiedByte = 0;
                        buffer = new byte[nCopyBufferSize];
                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        // Either input stream is enough. When both are null, for example after
                        // streamCompressFile returned null, the else branch below reports
                        // FileNotFound.
                        if ((InputFile != null || StreamedZipInputFile != null))
                        {
                            if (fsOutput != null)
                            {
                                if (!bCompressOnly)
                                {
                                    oHashClculatorThread = new Thread(new ParameterizedThreadStart(vCalculateFileHash));
                                    oHashClculatorThread.Start(oHashGenerator);
                                }
                                while (true)
                                {
                                    // Throttle and pause check come before each read, so a pause
                                    // stops the copy at the next chunk boundary.
                                    ThMonitor();
                                    if (bOperationPaused == true)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                                        if (!bAbrotFileCalled)
                                        {
                                            bAborted = true;
                                        }
                                        else
                                        {
                                            bAborted = false;
                                            bOperationPaused = false;
                                        }
                                        try
                                        {
                                            fsOutput.Close();
                                            if (InputFile != null)
                                                InputFile.Close();
                                            if (StreamedZipInputFile != null)
                                                StreamedZipInputFile.Close();
                                            System.IO.File.Delete(sDestinationFile);
                                        }
                                        catch { }
                                        return string.Empty;
                                    }
                                    // The shared buffer is filled from the direct file or from the
                                    // temp zip, and the hash thread digests exactly these bytes.
                                    if (InputFile != null)
                                        nBytesRead = InputFile.Read(buffer, 0, buffer.Length);
                                    else
                                        nBytesRead = StreamedZipInputFile.Read(buffer, 0, buffer.Length);

                                    if (nBytesRead <= 0)
                                    {
                                        bIsFinalBlock = true;
                                    }
                                    if (!bCompressOnly)
                                    {
                                        mreBufferRead.Set();
                                    }
                                    if (bIsFinalBlock == true)
                                    {
                                        break;
                                    }

                                    if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                                    {   //The condition is made previously
                                        ZipWriter.WriteItemData(buffer, 0, nBytesRead);

                                    }
                                    else
                                    {
                                        fsOutput.Write(buffer, 0, nBytesRead);
                                    }
                                    lCopiedByte += nBytesRead;
                                    // On a disk shortage all three streams are closed and nulled,
                                    // so the finally below neither closes them again nor deletes
                                    // the temp zip file.
                                    if (bDiskOutOfSpace(false))
                                    {
                                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, "DISK FUll", null, null);
                                        if (fsOutput != null)
                                            fsOutput.Close();
                                        if (InputFile != null)
                                            InputFile.Close();
                                        if (StreamedZipInputFile != null)
                                            StreamedZipInputFile.Close();
                                        fsOutput = null;
                                        InputFile = null;
                                        StreamedZipInputFile = null;
                                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        System.IO.File.Delete(sDestinationFile);
                                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                                        bAborted = false;
                                        return sDestinationFile;
                                    }
                                    // Progress is reported under the caller's path and measured
                                    // against the source length.
                                    ReportedProgressEvent(fsiFile.FullName, ((double)lCopiedByte / (double)fsiSourceFile.Length) * 100, 100);
                                    if (!bCompressOnly)
                                    {
                                        mreHashCalculated.WaitOne();
                                    }
                                }
                            }
                        }
                        else
                        {
                            FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                            CoreStaticMembers.ologger.LogToFile("Exception while Copying ... one of the readers /writers ins NULL", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                            if (fsOutput != null)
                                fsOutput.Close();
                            if (InputFile != null)
                                InputFile.Close();
                            if (StreamedZipInputFile != null)
                                StreamedZipInputFile.Close();
                            // No usable input stream is treated as an aborted file: bAborted is
                            // true and the result is string.Empty.
                            bAborted = true;
                            return string.Empty;
                        }
                        if (ZipWriter != null)
                            ZipWriter.CloseZipFile();
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (InputFile != null)
                            InputFile.Close();
                        if (StreamedZipInputFile != null)
                            StreamedZipInputFile.Close();
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread.Join();
                        }
                        // Compares the source file with the raw copy. CES never reaches this check
                        // because it never copies raw.
                        if (bOnlyCopy && !StaticHelpers.VerifyNormalCopyResult(fsiFile.FullName, sDestinationFile))
                        {
                            throw new Exception("File did not copy successfully, size mismatch detected");
                        }

                        if (bGenerateMetaData)
                        {
                            bool zBIsColdStorage = false;
                            if (CSVal != null)
                            {
                                zBIsColdStorage = CSVal.IsColdStorageFile(fsiSourceFile.FullName);
                                zBIsColdStorage = Settings.ValidateColdStorageitem(zBIsColdStorage);
                            }
                            // With descriptors requested, this overload writes them beside the
                            // output with no file info, so the block-level flags stay unset, and
                            // the CES handler is not called.
                            if (bGenerateMetaDataFile(sDestinationFile + ".gsxml", false, "", zBIsColdStorage, null, OCRVal))
                                FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.Success, false);
                        }
                        else
                        {
                            // Without a descriptor, CES still passes the handler the output's MD5
                            // and sequence number, under a ._gsxml name built from the dedup temp
                            // folder, sDestination and the source extension, with no online
                            // record.
                            if (bCESEnabled)
                            {
                                string sEncryptedFileHash = sCalculateEncryptedFileHash(sDestinationFile);
                                CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(System.IO.Path.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, sDestination) + fsiFile.Extension + "._gsxml", sEncryptedFileHash, lDestSequence, fsiFile.FullName, sFileIDFromServer, null);
                            }
                            FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.Success, false);
                        }
                        bAborted = false;

                    }

                    #region catches

                    catch (System.IO.IOException IOEx)
                    {
                        // Win32 codes 39 and 112 in the HRESULT's low word count as disk full.
                        // Those cases also delete the output early and raise the asynchronous
                        // error event.
                        long hr = System.Runtime.InteropServices.Marshal.GetHRForException(IOEx) & ((1 << 16) - 1);
                        if ((hr == 39) || (hr == 0x70))
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            try
                            {
                                if (fsOutput != null)
                                    fsOutput.Close();
                                if (InputFile != null)
                                    InputFile.Close();
                                if (StreamedZipInputFile != null)
                                    StreamedZipInputFile.Close();
                                fsOutput = null;
                                InputFile = null;
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                System.IO.File.Delete(sDestinationFile);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            }
                            catch { }
                            BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, IOEx.Message, null, null);
                        }
                        FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiFile.FullName + IOEx.Message, IOEx);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (InputFile != null)
                            InputFile.Close();
                        if (StreamedZipInputFile != null)
                            StreamedZipInputFile.Close();
                        fsOutput = null;
                        InputFile = null;
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    catch (Exception ex)
                    {
                        FileProcessingCompletedEvent(fsiFile.FullName, DalvoniaErrorCodes.ExceptionOccurred, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiFile.FullName + ex.Message, ex);
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (InputFile != null)
                            InputFile.Close();
                        if (StreamedZipInputFile != null)
                            StreamedZipInputFile.Close();
                        // The generic catch leaves its stream references set, and the finally
                        // closes them and deletes any temp zip.
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    #endregion
                    finally
                    {
                        // A pause, abort or failure leaves the hash thread waiting for a chunk.
                        vStopHashThread();
                        if (fsOutput != null)
                            fsOutput.Close();
                        if (InputFile != null)
                            InputFile.Close();
                        if (StreamedZipInputFile != null)
                        {
                            StreamedZipInputFile.Close();
                            // The temp zip name is rebuilt from the full source path, matching
                            // what streamCompressFile(fsiFile.FullName) used.
                            System.IO.File.Delete(Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(fsiFile.FullName).ToString());
                        }
                        fsOutput = null;
                        InputFile = null;
                        StreamedZipInputFile = null;
                        CoreStaticMembers.ologger.LogToFile("END COMPRESSION  FILE :" + fsiFile.FullName, GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                    }

                    // Returned after success and after the late catches, including when the output
                    // was deleted.
                    return sDestinationFile;
                }
                finally
                {
                    fsiSourceFile = null;
                }
            }
        }

        /// <summary>
        /// CES-aware form of the volume overload: bytes come from COM streams on sVolumePath, while
        /// sFileName supplies name, size and metadata. Under CES an unencrypted, unmatched or
        /// non-thumbnail route zips the volume stream into a temp file first. Setup failures and
        /// disk shortage return the destination path. Pauses and the no-input case return
        /// string.Empty.
        /// </summary>
        public string sProcessVSSFileForCES(string sFileName, string sVolumePath, string sDestination, bool bGenerateMetaData, out bool bAborted, DalvoniaSharedLib.ColdStorageValidator CSVal = null, DalvoniaSharedLib.DataSelectionScaner.OCRValidator OCRVal = null, bool bCopyOnly = false, string sFileIDFromServer = null)
        {
            lock (oFileProcessingLock)
            {
                try
                {
                    // As in the other overloads, a zero check time makes the first chunk measure
                    // free space right away.
                    dtiCheckFreeSpaceTime = new System.DateTime(0);
                    fsiSourceFile = new System.IO.FileInfo(sFileName);
                    bAbrotFileCalled = false;
                    bIsStreamableFile = false;
                    DataXMlHandler.FilesExtensions extensionType = Dalvonia.DataXMlHandler.FilesExtensions.oSearchForExtensionOnFilesLists(fsiSourceFile.Extension.ToLower(), DicStreamingRulesExtensionsTypes);
                    bool bOnlyCopy = !CompressFile(extensionType, fsiSourceFile, bIsEncrypted);
                    if (extensionType != null)
                        bIsStreamableFile = extensionType.bIsStreamable && bOnlyCopy;
                    if (fsiSourceFile.Length <= 1024)
                        bIsStreamableFile = true;
                    if (bCopyOnly)
                        bOnlyCopy = true;
                    long lDestSequence = 0;
                    bool bCESEnabled = Settings.GetInstance()._DalvoniaCESConfig.CESEnabled;
                    if (bCESEnabled)
                    {
                        bOnlyCopy = false;
                        lDestSequence = CoreStaticMembers.oCSHandler.FileSequeceONHD;
                    }
                    if (!bCompressOnly)
                        oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                    String sDestinationFile = string.Empty;
                    if (!bCESEnabled)
                    {
                        sDestinationFile = System.IO.Path.Combine(sDestinationFolderPath, bPreserveSourceFileName ? fsiSourceFile.Name : sDestination + fsiSourceFile.Extension);
                    }
                    else
                    {
                        // Under CES the output is the bare sequence number inside the destination
                        // folder, and its parent folder is created when missing.
                        sDestinationFile = System.IO.Path.Combine(sDestinationFolderPath, lDestSequence.ToString());
                        try
                        {
                            if (!System.IO.Directory.Exists(System.IO.Directory.GetParent(sDestinationFile).FullName))
                            {
                                System.IO.Directory.CreateDirectory(System.IO.Directory.GetParent(sDestinationFile).FullName);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    System.IO.FileStream oFileStrmOutput = null;
                    System.IO.Stream FileInputStream = null;
                    Xceed.Zip.ReaderWriter.ZipWriter ZipWriter = null;
                    System.IO.FileStream StreamedZipInputFile = null;
                    sHash = String.Empty;
                    if (!bCompressOnly)
                    {
                        mreHashCalculated.Reset();
                        mreBufferRead.Reset();
                    }

                    bool bZipEncrypt = false;
                    try
                    {
                        // Every route opens its own COM stream on the volume path. Only the
                        // temp-zip routes hand the raw stream to streamCompressFile instead of
                        // wrapping it here.
                        if (!bCESEnabled)
                        {
                            System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                            DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                            FileInputStream = new ComStreamWrapper(VirtualStream);

                        }
                        else if (extensionType != null)
                        {
                            // When streaming is off, the type has no thumbnail, or its size needs
                            // none, the volume stream is read directly and encrypted with the
                            // online password.
                            if (!Settings.GetInstance()._Configurations.EnableStream || !extensionType.bGenerateThumbnail || !Settings.NeedGenerateThumb(fsiSourceFile.Length))
                            {
                                System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                                DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                                FileInputStream = new ComStreamWrapper(VirtualStream);

                                bZipEncrypt = true;
                            }
                            else if ((extensionType.bGenerateThumbnail && Settings.NeedGenerateThumb(fsiSourceFile.Length)) || extensionType.bIsStreamable)
                            {
                                // When streaming is on and a thumbnail is needed, the volume
                                // stream is read directly and the entry uses EncryptionPassWord.
                                System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                                DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                                FileInputStream = new ComStreamWrapper(VirtualStream);

                            }
                            else if (bIsEncrypted)
                            {
                                System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                                DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                                FileInputStream = new ComStreamWrapper(VirtualStream);

                                bZipEncrypt = true;
                            }
                            else
                            {
                                System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                                DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                                // Zips the volume stream into a temp file named from the source's
                                // full name. The finally below deletes it using that same name.
                                StreamedZipInputFile = streamCompressFile(VirtualStream, fsiSourceFile.FullName);
                            }
                        }
                        else if (bIsEncrypted)
                        {
                            System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                            DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                            FileInputStream = new ComStreamWrapper(VirtualStream);
                            
                            bZipEncrypt = true;
                        }
                        else
                        {
                            System.Runtime.InteropServices.ComTypes.IStream VirtualStream = null;
                            DalvoniaSharedLib.SharedWin32.SHCreateStreamOnFile(sVolumePath, 32u, ref VirtualStream);
                            StreamedZipInputFile = streamCompressFile(VirtualStream, fsiSourceFile.FullName);
                        }
                        // The output is opened with read-write sharing after the input route is
                        // chosen. A failure here lands in the setup catches.
                        oFileStrmOutput = new System.IO.FileStream(sDestinationFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, nCopyBufferSize);
                        if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                        {   //The condition is made previously
                            Xceed.Zip.ReaderWriter.ZipItemLocalHeader oLocalHeader = new Xceed.Zip.ReaderWriter.ZipItemLocalHeader();
                            oLocalHeader.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                            oLocalHeader.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                            oLocalHeader.FileName = "\\" + fsiSourceFile.Name;

                            // Under CES every entry is encrypted. bZipEncrypt picks the online
                            // password, and EncryptionPassWord is used otherwise.
                            if (bIsEncrypted | bCESEnabled)
                            {
                                oLocalHeader.EncryptionMethod = Xceed.Zip.EncryptionMethod.Aes256;
                                oLocalHeader.EncryptionPassword = bZipEncrypt ? Settings.GetInstance()._OnlineSettings.EncryptionPassword : sEncryptionPassWord;
                            }
                            ZipWriter = new Xceed.Zip.ReaderWriter.ZipWriter(oFileStrmOutput, true);
                            ZipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8; // fix accented chars issue
                            ZipWriter.WriteItemLocalHeader(oLocalHeader);
                        }
                    }
                    #region catches
                    catch (System.IO.FileNotFoundException exDNF)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exDNF.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        return sDestinationFile;
                    }
                    catch (UnauthorizedAccessException exUE)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exUE.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        return sDestinationFile;
                    }
                    catch (System.IO.IOException exIO)
                    {
                        // In this method the setup IOException catch reports and returns without
                        // deleting the destination.
                        CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        bAborted = false;
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        return sDestinationFile;
                    }
                    #endregion
                    try
                    {
                        long lCopiedByte = 0;
                        buffer = new byte[nCopyBufferSize];
                        nBytesRead = 0;
                        bIsFinalBlock = false;
                        // Either input suffices. A null from streamCompressFile leaves both null
                        // and leads to the else branch.
                        if ((FileInputStream != null || StreamedZipInputFile != null))
                        {
                            if (oFileStrmOutput != null)
                            {
                                if (!bCompressOnly)
                                {
                                    oHashClculatorThread = new Thread(new ParameterizedThreadStart(vCalculateFileHash));
                                    oHashClculatorThread.Start(oHashGenerator);
                                }
                                while (true)
                                {
                                    // Throttles before the pause check, as in the other loops.
                                    ThMonitor();
                                    if (bOperationPaused == true)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);
                                        if (!bAbrotFileCalled)
                                        {
                                            bAborted = true;
                                        }
                                        else
                                        {
                                            bAborted = false;
                                            bOperationPaused = false;
                                        }
                                        try
                                        {
                                            oFileStrmOutput.Close();
                                            if (FileInputStream != null)
                                                FileInputStream.Close();
                                            if (StreamedZipInputFile != null)
                                                StreamedZipInputFile.Close();
                                            System.IO.File.Delete(sDestinationFile);
                                        }
                                        catch { }
                                        // Pause and abort both return string.Empty from this
                                        // method. bAborted separates them.
                                        return string.Empty;
                                    }
                                    if (FileInputStream != null)
                                    {
                                        nBytesRead = FileInputStream.Read(buffer, 0, buffer.Length);
                                    }
                                    else
                                    {
                                        // Reads the temp zip when no direct stream was opened. The
                                        // hash then covers the zip bytes.
                                        nBytesRead = StreamedZipInputFile.Read(buffer, 0, buffer.Length);
                                    }
                                    if (nBytesRead <= 0)
                                    {
                                        bIsFinalBlock = true;
                                    }
                                    if (!bCompressOnly)
                                    {
                                        mreBufferRead.Set();
                                    }
                                    if (bIsFinalBlock == true)
                                    {
                                        break;
                                    }
                                    if (!bOnlyCopy) //bugfix: this had to be changed to CopyOnly as the condition bStreaming is no longer used in file compressor
                                    {   //The condition is made previously
                                        ZipWriter.WriteItemData(buffer, 0, nBytesRead);
                                    }
                                    else
                                    {
                                        oFileStrmOutput.Write(buffer, 0, nBytesRead);
                                    }
                                    lCopiedByte += nBytesRead;
                                    // Disk shortage closes and nulls all streams, removes the
                                    // output and reports FileNotFound.
                                    if (bDiskOutOfSpace(false))
                                    {
                                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, "DISK FUll", null, null);
                                        if (oFileStrmOutput != null)
                                            oFileStrmOutput.Close();
                                        if (FileInputStream != null)
                                            FileInputStream.Close();
                                        if (StreamedZipInputFile != null)
                                            StreamedZipInputFile.Close();
                                        oFileStrmOutput = null;
                                        FileInputStream = null;
                                        StreamedZipInputFile = null;
                                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        System.IO.File.Delete(sDestinationFile);
                                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                                        bAborted = false;
                                        return sDestinationFile;
                                    }
                                    // Percentage against the source length. With the temp zip as
                                    // input, it counts zip bytes.
                                    ReportedProgressEvent(fsiSourceFile.FullName, ((double)lCopiedByte / (double)fsiSourceFile.Length) * 100, 100);
                                    if (!bCompressOnly)
                                    {
                                        mreHashCalculated.WaitOne();
                                    }
                                }
                            }
                        }
                        else
                        {
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                            CoreStaticMembers.ologger.LogToFile("Exception while Copying ... one of the readers /writers ins NULL", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                            if (oFileStrmOutput != null)
                                oFileStrmOutput.Close();
                            if (FileInputStream != null)
                                FileInputStream.Close();
                            if (StreamedZipInputFile != null)
                                StreamedZipInputFile.Close();
                            bAborted = true;
                            return string.Empty;
                        }
                        if (ZipWriter != null)
                            ZipWriter.CloseZipFile();
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        if (StreamedZipInputFile != null)
                            StreamedZipInputFile.Close();
                        if (!bCompressOnly)
                        {
                            oHashClculatorThread.Join();
                        }
                        // The descriptor, when requested, goes beside the output with no file
                        // info, and the CES handler is not called on that route.
                        if (bGenerateMetaData)
                        {
                            bool zBIsColdStorage = false;
                            if (CSVal != null)
                            {
                                zBIsColdStorage = CSVal.IsColdStorageFile(fsiSourceFile.FullName);
                                zBIsColdStorage = Settings.ValidateColdStorageitem(zBIsColdStorage);
                            }
                            if (bGenerateMetaDataFile(sDestinationFile + ".gsxml", false, "", zBIsColdStorage, null, OCRVal))
                                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                        }
                        else
                        {
                            // Without a descriptor under CES, the handler receives the output's
                            // MD5 and sequence number under a ._gsxml name built from sDestination
                            // and the source extension.
                            if (bCESEnabled)
                            {
                                string sEncryptedFileHash = sCalculateEncryptedFileHash(sDestinationFile);
                                CoreStaticMembers.oCSHandler.vGenerateMetaDataForFile(System.IO.Path.Combine(Settings.GetInstance()._DalvoniaPaths.DeDupTempFolderPath, sDestination) + fsiSourceFile.Extension + "._gsxml", sEncryptedFileHash, lDestSequence, fsiSourceFile.FullName, sFileIDFromServer, null);
                            }
                            FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.Success, false);
                        }
                        bAborted = false;

                    }

                    #region catches

                    catch (System.IO.IOException IOEx)
                    {
                        // Disk-full detection again uses the Win32 code in the HRESULT's low 16
                        // bits, 39 or 112.
                        long hr = System.Runtime.InteropServices.Marshal.GetHRForException(IOEx) & ((1 << 16) - 1);
                        if ((hr == 39) || (hr == 0x70))
                        {
                            CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   Exception while Copying File: " + fsiSourceFile.FullName + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            try
                            {
                                if (oFileStrmOutput != null)
                                    oFileStrmOutput.Close();
                                if (FileInputStream != null)
                                    FileInputStream.Close();
                                oFileStrmOutput = null;
                                FileInputStream = null;
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                                System.IO.File.Delete(sDestinationFile);
                                CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sDestinationFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);

                            }
                            catch { }
                            BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, IOEx.Message, null, null);
                        }
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + IOEx.Message, IOEx);
                        // These two late catches close only the output. The finally closes the
                        // inputs and deletes any temp zip.
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    catch (Exception ex)
                    {
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.ExceptionOccurred, false);
                        CoreStaticMembers.ologger.LogException("Exception while Copying File: " + fsiSourceFile.FullName + ex.Message, ex);
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        vDeleteFailedFile(sDestinationFile);
                        bAborted = false;
                    }
                    #endregion
                    finally
                    {
                        // A pause, abort or failure leaves the hash thread waiting for a chunk.
                        vStopHashThread();
                        if (oFileStrmOutput != null)
                            oFileStrmOutput.Close();
                        if (FileInputStream != null)
                            FileInputStream.Close();
                        if (StreamedZipInputFile != null)
                        {
                            StreamedZipInputFile.Close();
                            // Temp zip name rebuilt from fsiSourceFile.FullName, the same value
                            // passed to streamCompressFile above.
                            System.IO.File.Delete(Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(fsiSourceFile.FullName).ToString());
                        }
                        oFileStrmOutput = null;
                        FileInputStream = null;
                        StreamedZipInputFile = null;
                    }

                    return sDestinationFile;
                }
                finally
                {
                    fsiSourceFile = null;
                }
            }
        }
        /// <summary>
        /// Builds the descriptor XML, an OnlineApi root holding one GSXml element, for
        /// fsiSourceFile, and mirrors most values into a new oOnlineFile. It returns false when
        /// sHash is empty for a non-block file, or after an exception, which also raises
        /// ExceptionOccurred. Under CES the XML is saved only for block-level or block-source
        /// files, yet true is still returned for others. Otherwise it is saved to
        /// sMetaDataFilePath.
        /// </summary>
        public bool bGenerateMetaDataFile(string sMetaDataFilePath, bool bIsThumbnail, string sThumbnailExtension, bool bIsColdStorage, CompressorFileInfo ExtraFileInfo = null, DalvoniaSharedLib.DataSelectionScaner.OCRValidator OCRVal = null)
        {
            try
            {
                #region online
                // A new record on every call, so the CES handler only ever sees values from this
                // file.
                oOnlineFile = new BririRo.OnlineFile();
                bool bIsBlockFile = false;
                FileFlags oFlags = new FileFlags();
                oFlags.IsEncrypted = bIsEncrypted;
                // IsCompressed is the inverse of bIsStreamableFile, not of whether a zip was
                // actually written.
                oFlags.IsCompressed = !bIsStreamableFile;
                oFlags.IsHybrid = Settings.GetInstance()._Configurations.EnbaleHybridBackup;
                if (ExtraFileInfo != null)
                {
                    bIsBlockFile = ExtraFileInfo.bIsBlockLevel;
                }
                #endregion
                XmlDocument oDocument = new XmlDocument();


                XmlNode oXmlDeclerationNode = oDocument.CreateXmlDeclaration("1.0", "utf-8", null);
                oDocument.AppendChild(oXmlDeclerationNode);

                XmlElement oRootElement = oDocument.CreateElement("OnlineApi");
                oDocument.AppendChild(oRootElement);
                XmlElement oFileElement = oDocument.CreateElement("GSXml");
                oRootElement.AppendChild(oFileElement);

                XmlElement oTempElement;
                #region Source
                oTempElement = oDocument.CreateElement("SourcePath");
                // When the application version string matches, SourcePath is the descriptor path
                // itself. Otherwise it is the cache folder joined with the descriptor's file name
                // minus its last extension, so D:\Backup\42.pdf.gsxml becomes
                // BackupCacheFolderPath\42.pdf.
                string BackupCacheFileName = CoreStaticMembers.oCommonSettings.ApplicationVersion == "2.0.0" ? sMetaDataFilePath : System.IO.Path.Combine(CoreStaticMembers.oCommonSettings.BackupCacheFolderPath, System.IO.Path.GetFileNameWithoutExtension(sMetaDataFilePath));
                // For a block-level file that is not the block source, sVolumeSource is
                // overwritten with the real source path. VssPath then uses it, and the change
                // stays on the caller's object.
                if (ExtraFileInfo != null && ExtraFileInfo.bIsBlockLevel && !ExtraFileInfo.bIsBlockSource)
                {
                    ExtraFileInfo.sVolumeSource = ExtraFileInfo.SourceFileInfo.FullName;
                }

                oTempElement.InnerText = BackupCacheFileName;
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileSource = BackupCacheFileName;
                #endregion
                #region Destination
                oTempElement = oDocument.CreateElement("DestinationPath");
                string sWindowsAppliedPath = DalvoniaSharedLib.PathHelper.GetWindowsPhysicalPath(fsiSourceFile.FullName);
                // A physical path such as C:\Data\a.txt becomes C/Data/a.txt: backslashes become
                // slashes and the drive colon is dropped.
                oTempElement.InnerText = sWindowsAppliedPath.Replace("\\", "/").Replace(":", "");


                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileDestination = oTempElement.InnerText;
                #endregion
                #region IsSystemFile
                // IsSystemFile and IsThumbnail are always written as False, whatever bIsThumbnail
                // says.
                oTempElement = oDocument.CreateElement("IsSystemFile");
                oTempElement.InnerText = "False";
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = String.Empty;
                #endregion
                #region IsThumbnail
                oTempElement = oDocument.CreateElement("IsThumbnail");
                oTempElement.InnerText = "False";
                oFileElement.AppendChild(oTempElement);

                oOnlineFile.IsSystemFile = false;
                oOnlineFile.IsDalvoniaDataArchive = false;
                oOnlineFile.MachineKey = String.Empty;
                #endregion
                #region UploadSize
                // UploadSize and UncompressedSize both hold the source length, not the size of the
                // written output.
                long lUploadSize = fsiSourceFile.Length;
                oTempElement = oDocument.CreateElement("UploadSize");
                oTempElement.InnerText = lUploadSize.ToString();
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileSize = lUploadSize;
                #endregion

                #region FileCost
                oTempElement = oDocument.CreateElement("FileCost");
                // With bUseThisFileCost and nFileCost 4096, the element holds 4096; otherwise it
                // holds the source length. The text is parsed back for the online record, so it
                // must be a valid Int64.
                if (ExtraFileInfo != null && ExtraFileInfo.bUseThisFileCost)
                    oTempElement.InnerText = ExtraFileInfo.nFileCost.ToString();
                else
                    oTempElement.InnerText = fsiSourceFile.Length.ToString();
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileCost = Convert.ToInt64(oTempElement.InnerText);
                #endregion
                #region UploadSizeUncompressed
                oTempElement = oDocument.CreateElement("UncompressedSize");
                oTempElement.InnerText = fsiSourceFile.Length.ToString();
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileUnCompressedSize = fsiSourceFile.Length;
                #endregion
                #region FileHash
                oTempElement = oDocument.CreateElement("FileHash");
                // Empty when no hash thread ran. The element is still written, and the check near
                // the end decides whether an empty hash is accepted.
                oTempElement.InnerText = sHash;
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileHash = sHash;
                #endregion
                #region FileModificationDate
                oTempElement = oDocument.CreateElement("FileModificationDate");
                // Times are stored as UTC Windows file times, counts of 100-nanosecond intervals
                // from the file-time epoch, once as text and once as a number.
                oTempElement.InnerText = fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc().ToString();
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileModifcationDate = fsiSourceFile.LastWriteTimeUtc.ToFileTimeUtc();
                #endregion
                #region FileCreationDate
                oTempElement = oDocument.CreateElement("FileCreationDate");
                oTempElement.InnerText = fsiSourceFile.CreationTimeUtc.ToFileTimeUtc().ToString();
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FileCreationDate = fsiSourceFile.CreationTimeUtc.ToFileTimeUtc();
                #endregion
                #region  File Attributes
                oTempElement = oDocument.CreateElement("FileAttributes");
                // Attributes are written as the integer of the FileAttributes bit set, so ReadOnly
                // plus Archive gives 1 + 32 = 33.
                oTempElement.InnerText = Convert.ToInt32(fsiSourceFile.Attributes).ToString();
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.FilesAttributes = (uint)Convert.ToInt32(fsiSourceFile.Attributes);
                #endregion
                #region callback info
                oTempElement = oDocument.CreateElement("CallbackPath");
                oTempElement.InnerText = fsiSourceFile.FullName;
                oFileElement.AppendChild(oTempElement);
                oOnlineFile.CallBackPath = fsiSourceFile.FullName;
                #endregion
                // Block-level flags come from the caller's file info.
                if (ExtraFileInfo != null)
                {
                    oFlags.IsBlockLevel = ExtraFileInfo.bIsBlockLevel;
                    // RSync is flagged only together with block level, and block source is copied
                    // as given.
                    oFlags.IsRSync = ExtraFileInfo.bIsBlockLevelRSync && ExtraFileInfo.bIsBlockLevel;
                    oFlags.IsBlockSource = ExtraFileInfo.bIsBlockSource;
                }
                // OCR flags and the language and page-count elements are added only when the
                // online settings enable it, a validator is given, the validator accepts the file,
                // and the settings also list it as an OCR file.
                if (Settings.GetInstance()._OnlineSettings.IntelligentAndOCR())
                {
                    // The starting value is never read: ISOCRFile's out parameter overwrites it
                    // before the language is used.
                    Core.OCR.Languages.LanguagesEnum language = (Core.OCR.Languages.LanguagesEnum)~0;
                    if (OCRVal != null && OCRVal.ISOCRFile(fsiSourceFile.FullName, out language))
                    {
                        if (Settings.GetInstance()._OnlineSettings.IsOCRFile(fsiSourceFile.FullName))
                        {
                            oFlags.IsOCR = true;
                            XmlElement oOCRLanguage = oDocument.CreateElement("OCRLanguage");
                            oOCRLanguage.InnerText = ((int)language).ToString();
                            oFileElement.AppendChild(oOCRLanguage);
                            XmlElement oOCRPageCount = oDocument.CreateElement("OCRPageCount");
                            oOCRPageCount.InnerText = DalvoniaSharedLib.OCR.PageCounter.GetInstance().GetPageCount(fsiSourceFile.FullName).ToString();
                            oFileElement.AppendChild(oOCRPageCount);
                        }
                        else
                        {
                            oFlags.IsOCR = false;
                        }
                    }


                }
                XmlElement oTempE = oDocument.CreateElement("DriveType");
                // The drive type is forced from the source path and written as its integer value.
                DalvoniaSharedLib.DriveType oDriveType = LocalDrivesEnumHandler.ForceGetDriveType(fsiSourceFile.FullName);
                oTempE.InnerText = ((int)oDriveType).ToString();
                oFileElement.AppendChild(oTempE);

                // Cold storage is dropped whenever the file was flagged for OCR.
                oFlags.IsColdStorage = bIsColdStorage && !oFlags.IsOCR;
                XmlElement xmlFlags = oDocument.CreateElement("Flags");
                // The combined flag value goes into the XML, into the online record and into the
                // log line below.
                xmlFlags.InnerText = oFlags.Flags.ToString();
                oFileElement.AppendChild(xmlFlags);
                oOnlineFile.FileFlags = oFlags.Flags;

                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile(String.Format("Flags for file: {0} = {1}", BackupCacheFileName, oOnlineFile.FileFlags));

                XmlElement VSSFilePathElement = oDocument.CreateElement("VssPath");
                // VssPath holds the volume source when one is known and the source path otherwise.
                if ((ExtraFileInfo != null) && (!String.IsNullOrEmpty(ExtraFileInfo.sVolumeSource)))
                    VSSFilePathElement.InnerText = ExtraFileInfo.sVolumeSource;
                else
                    VSSFilePathElement.InnerText = fsiSourceFile.FullName;
                oFileElement.AppendChild(VSSFilePathElement);

                // A missing hash fails the descriptor unless the file is block-level. The XML is
                // not saved in that case.
                if (String.IsNullOrEmpty(sHash) && !bIsBlockFile)
                {
                    Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Failed to Generate GSXMl For File: " + fsiSourceFile.FullName, GenieLog.LogActionStatus.Complete, GenieLog.LogActionType.ERROR);
                    return false;
                }
                if (Settings.GetInstance()._DalvoniaCESConfig.CESEnabled)
                {
                    bool AcceptMetaDataPackageFlag = true;
                    // Under CES the XML is saved only for block-level or block-source files. Other
                    // CES files still get true, and their metadata then goes through the CES
                    // handler.
                    if (ExtraFileInfo == null || (!ExtraFileInfo.bIsBlockLevel && !ExtraFileInfo.bIsBlockSource))
                    {
                        AcceptMetaDataPackageFlag = false;
                    }
                    if (AcceptMetaDataPackageFlag)
                    {
                        Settings.SaveXml(oDocument, sMetaDataFilePath);
                    }
                }
                else
                {
                    Settings.SaveXml(oDocument, sMetaDataFilePath);
                }

                return true;
            }
            #region catches
            catch (Exception ex)
            {
                // A failure here raises ExceptionOccurred itself, and callers raise no further
                // event for this file.
                FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.ExceptionOccurred, false);
                Dalvonia.CommonTypes.CoreStaticMembers.ologger.LogToFile("Exception while Generating GSXMl for file: " + fsiSourceFile.FullName + ex.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                return false;
            }
            #endregion
        }
        /// <summary>
        /// Reads every setting from fixed Root/Settings paths. Booleans are true only for the exact
        /// text True. A missing node or a bad number throws; the error event is then raised
        /// synchronously and false is returned, while fields assigned before the failure keep their
        /// new values.
        /// </summary>
        public bool bSetSettings(System.Xml.XmlDocument xdocSettings)
        {
            try
            {
                // A CopyBufferSize of 65536 gives 64 KiB chunks for reads, output buffers and the
                // hash thread.
                nCopyBufferSize = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CopyBufferSize").InnerText);
                sDestinationFolderPath = xdocSettings.SelectSingleNode("Root/Settings/DestinationFolderPath").InnerText;
                bPreserveSourceFileName = xdocSettings.SelectSingleNode("Root/Settings/PreserveSourceFileName").InnerText == "True";
                bIsEncrypted = xdocSettings.SelectSingleNode("Root/Settings/IsEncrypted").InnerText == "True";
                nCompressionLevel = Convert.ToInt32(xdocSettings.SelectSingleNode("Root/Settings/CompressionLevel").InnerText);
                sEncryptionPassWord = xdocSettings.SelectSingleNode("Root/Settings/EncryptionPassWord").InnerText;
                // DiskSpaceLimit replaces the 500 MiB default, and bDiskOutOfSpace compares free
                // bytes against it.
                lDiskSpaceLimit = Convert.ToInt64(xdocSettings.SelectSingleNode("Root/Settings/DiskSpaceLimit").InnerText);
                return true;
            }
            #region catches
            catch (Exception ex)
            {
                BakupPluginErrorOcurredEvent(DalvoniaErrorCodes.GeneralError, ex.Message);
                return false;
            }
            #endregion
        }
        /// <summary>
        /// Clearing the abort marker makes the loop treat the stop as a pause: bAborted becomes
        /// true and the flag stays set until vResume.
        /// </summary>
        public void vPause()
        {
            bAbrotFileCalled = false;
            bOperationPaused = true;
        }
        /// <summary>
        /// Only clears the flag. A file already stopped by a pause had its output deleted when it
        /// stopped and is not resumed here.
        /// </summary>
        public void vResume()
        {
            bOperationPaused = false;
        }

        /// <summary>
        /// Called before each chunk. Outside turbo CPU mode it sleeps 50 ms, which limits
        /// throughput to one chunk per 50 ms, for example 64 KiB × 20 ≈ 1.25 MiB/s.
        /// </summary>
        public void ThMonitor()
        {
            if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
                return;
            Thread.Sleep(50);
        }

        /// <summary>
        /// Stops the current file only when sFilePath equals its full name, ignoring case. The loop
        /// then deletes the partial output, returns bAborted false and clears the pause flag. Calls
        /// for any other path, or between files, do nothing.
        /// </summary>
        public void vAbortFile(string sFilePath)
        {
            if (fsiSourceFile != null)
            {
                if (fsiSourceFile.FullName.ToLower() == sFilePath.ToLower())
                {
                    bAbrotFileCalled = true;
                    bOperationPaused = true;
                }
            }
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// Body of the hash thread. Each turn waits for a chunk, feeds buffer, nBytesRead and the
        /// end flag to the generator, and then signals mreHashCalculated. On the final block it
        /// first stores the digest text in sHash. The thread ends only through a final block, which
        /// is why each stop path supplies one through vStopHashThread.
        /// </summary>
        private void vCalculateFileHash(object oHashGenerator)
        {
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            HashGenerator oHashGeneratorInstance = (HashGenerator)oHashGenerator;
            while (true)
            {
                // Waits for the reader to publish a chunk. buffer, nBytesRead and bIsFinalBlock
                // are read only after this wake-up.
                mreBufferRead.WaitOne();
                // On the final call the length is the one from the read that found end of input.
                oHashGeneratorInstance.vComputeSubHash(buffer, nBytesRead, bIsFinalBlock);
                mreBufferRead.Reset();
                if (bIsFinalBlock == true)
                {
                    // sHash is stored before the last Set, so it is in place when the reader's
                    // Join returns.
                    sHash = oHashGeneratorInstance.ToString();
                    mreHashCalculated.Set();
                    return;
                }
                // Released only after the chunk is consumed, which lets the reader refill buffer.
                mreHashCalculated.Set();
            }
        }

        /// <summary>
        /// Ends a hash thread that a copy left waiting for its next chunk: it is handed a final
        /// block and joined, and the partial hash it stores is cleared, so it cannot take the next
        /// file's chunk signal. A thread that already ended is left alone.
        /// </summary>
        private void vStopHashThread()
        {
            // The early return keeps the success path's hash: there the thread has already been
            // joined and has ended.
            if (oHashClculatorThread == null || !oHashClculatorThread.IsAlive)
                return;
            // Posing as end of input makes the waiting thread finish on the buffer's leftover
            // contents. The clear below then discards that result.
            bIsFinalBlock = true;
            mreBufferRead.Set();
            oHashClculatorThread.Join();
            sHash = String.Empty;
        }

        /// <summary>
        /// Measures free space on the destination drive at most once every 10 seconds and returns
        /// true when it is at or below lDiskSpaceLimit. Between measurements, and on any error such
        /// as an unknown drive, it returns false. For example, 400 MiB free against the 500 MiB
        /// default gives true.
        /// </summary>
        private bool bDiskOutOfSpace(bool bForceCheckSystemDrive = false)
        {
            try
            {
                if ((System.DateTime.Now - dtiCheckFreeSpaceTime) >= (new System.TimeSpan(0, 0, 10)))
                {
                    // The drive is taken from the destination folder's root, so a destination on
                    // another drive is measured there, not on the source drive.
                    long lFreeDiskSpace = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(sDestinationFolderPath)).AvailableFreeSpace;
                    dtiCheckFreeSpaceTime = System.DateTime.Now;
                    // The time is recorded only after a measurement, so a failed DriveInfo call is
                    // retried on the next chunk.
                    return (lFreeDiskSpace <= lDiskSpaceLimit);
                }
                else
                    return false;
            }
            #region catches
            catch
            {
                return false;
            }
            #endregion
        }


        /// <summary>
        /// MD5 of a finished file's bytes as uppercase text, read in one pass. Any failure gives an
        /// empty string rather than an exception. It replaces oHashGenerator, and callers invoke it
        /// only after the copy's hash thread has finished.
        /// </summary>
        private string sCalculateEncryptedFileHash(string sEncryptedFilePath)
        {
            System.IO.FileStream oEncryptedFileStrm = null;
            try
            {
                oHashGenerator = new HashGenerator(new MD5CryptoServiceProvider());
                oEncryptedFileStrm = new System.IO.FileStream(sEncryptedFilePath, FileMode.Open);
                oHashGenerator.byteArrComputeHash(oEncryptedFileStrm);
                return oHashGenerator.ToString().ToUpper();
            }
            #region Catches
            catch (Exception)
            {
                // An empty hash passes on to the CES handler unchanged. Nothing here reports the
                // failure.
                return String.Empty;
            }
            #endregion
            finally
            {
                if (oEncryptedFileStrm != null)
                    oEncryptedFileStrm.Close();
            }

        }

        /// <summary>
        /// Zips a whole source file into a temp file under CESTempFolder, named by
        /// Platform.ComputeHash of the source path, and returns that stream rewound to offset 0 for
        /// the caller to read as its input. It returns null on pause, disk shortage or error, and
        /// failures raise the completion event from here. It uses the shared buffer, nBytesRead and
        /// bIsFinalBlock, so it must finish before the caller's hash thread starts.
        /// </summary>
        private System.IO.FileStream streamCompressFile(string sFilePath, string sOriginalFilePath = null)
        {
            System.IO.FileStream oCompressedFileStrm = null;
            System.IO.FileStream FileInStream = null;
            Xceed.Zip.ReaderWriter.ZipWriter ZipWriter = null;

            // Callers rebuild this exact expression to delete the temp file, so any change to the
            // name has to be made in both places.
            string sTempEncryptedFile = Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(sFilePath).ToString();
            try
            {
                FileInStream = new System.IO.FileStream(sFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read, nCopyBufferSize, System.IO.FileOptions.SequentialScan);
                oCompressedFileStrm = new System.IO.FileStream(sTempEncryptedFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, nCopyBufferSize);
                Xceed.Zip.ReaderWriter.ZipItemLocalHeader oLocalHeader = new Xceed.Zip.ReaderWriter.ZipItemLocalHeader();
                oLocalHeader.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                oLocalHeader.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                // The entry is named from the original file when one is given, so it carries that
                // name even when the bytes are read from another path.
                oLocalHeader.FileName = "\\" + (string.IsNullOrEmpty(sOriginalFilePath) ? Path.GetFileName(sFilePath) : Path.GetFileName(sOriginalFilePath));
                ZipWriter = new Xceed.Zip.ReaderWriter.ZipWriter(oCompressedFileStrm, true);
                ZipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8; // fix accented chars issue
                ZipWriter.WriteItemLocalHeader(oLocalHeader);
            }

            #region catches
            catch (System.IO.FileNotFoundException exDNF)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exDNF.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                if (FileInStream != null)
                    FileInStream.Close();
                return null;
            }
            catch (UnauthorizedAccessException exUE)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exUE.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                if (FileInStream != null)
                    FileInStream.Close();
                return null;
            }
            catch (System.IO.IOException exIO)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                if (FileInStream != null)
                    FileInStream.Close();
                return null;
            }

            #endregion
            try
            {
                long lCopiedByte = 0;
                buffer = new byte[nCopyBufferSize];
                nBytesRead = 0;
                bIsFinalBlock = false;

                if (FileInStream != null && oCompressedFileStrm != null)
                {
                    // The loop ends on break at end of input, or when the post-chunk free-space
                    // check reports a shortage. bIsFinalBlock tells the two apart below. The check
                    // is still limited to one real measurement per 10 seconds.
                    do
                    {
                        ThMonitor();
                        // A pause deletes the temp file and returns null without touching
                        // bAborted. The caller then finds no input stream.
                        if (bOperationPaused == true)
                        {
                            CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);

                            try
                            {
                                oCompressedFileStrm.Close();
                                FileInStream.Close();
                                File.Delete(sTempEncryptedFile);
                            }
                            catch { }

                            return null;
                        }
                        nBytesRead = FileInStream.Read(buffer, 0, buffer.Length);
                        if (nBytesRead <= 0)
                        {
                            bIsFinalBlock = true;
                        }
                        if (bIsFinalBlock == true)
                        {
                            break;
                        }
                        ZipWriter.WriteItemData(buffer, 0, nBytesRead);
                        lCopiedByte += nBytesRead;
                        // Reports under the original path when given. The divisor is
                        // fsiSourceFile's length, which the caller set before calling.
                        ReportedProgressEvent(sOriginalFilePath == null ? sFilePath : sOriginalFilePath, ((double)lCopiedByte / (double)fsiSourceFile.Length) * 100, 100);
                    } while (!bDiskOutOfSpace(true));

                    // Still false here means the loop ended through the disk check, not through
                    // end of input.
                    if (!bIsFinalBlock)
                    {
                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        // Disk shortage: the error is raised asynchronously, both streams are
                        // closed, the temp file is deleted and FileNotFound is reported for the
                        // source.
                        BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, "DISK FUll", null, null);
                        if (oCompressedFileStrm != null)
                            oCompressedFileStrm.Close();
                        if (FileInStream != null)
                            FileInStream.Close();

                        oCompressedFileStrm = null;
                        FileInStream = null;
                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sTempEncryptedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        System.IO.File.Delete(sTempEncryptedFile);
                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sTempEncryptedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);

                        return null;
                    }
                }

                // CloseZipFile completes the archive while the stream stays usable. It is rewound
                // so the caller reads from the first byte, and then flushed.
                ZipWriter.CloseZipFile();
                oCompressedFileStrm.Seek(0, SeekOrigin.Begin);
                oCompressedFileStrm.Flush();
                return oCompressedFileStrm;
            }
            #region catches
            catch (System.IO.IOException IOEx)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + IOEx.Message, IOEx);
                // The temp output is the caller's only on success: here it is closed and removed.
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                vDeleteFailedFile(sTempEncryptedFile);
                return null;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.ExceptionOccurred, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + ex.Message, ex);
                // The temp output is the caller's only on success: here it is closed and removed.
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                vDeleteFailedFile(sTempEncryptedFile);
                return null;
            }
            #endregion
            finally
            {
                // Only the source stream is closed here. On success the temp stream belongs to the
                // caller, who closes it and deletes its file.
                if (FileInStream != null)
                    FileInStream.Close();
                else
                    FileInStream = null;
            }
        }
        /// <summary>
        /// Same as the path overload, but it reads from a COM stream the caller opened and wraps it
        /// here. sFilePath only names the temp file, the zip entry and the events.
        /// </summary>
        private System.IO.FileStream streamCompressFile(System.Runtime.InteropServices.ComTypes.IStream VirtualStream, string sFilePath, string sOriginalFilePath = null)
        {
            System.IO.FileStream oCompressedFileStrm = null;
            System.IO.Stream FileInStream = null;
            Xceed.Zip.ReaderWriter.ZipWriter ZipWriter = null;

            // The temp name hashes sFilePath. sProcessVSSFileForCES passes the source's full name,
            // the same value its finally hashes to delete the file.
            string sTempEncryptedFile = Settings.GetInstance()._DalvoniaPaths.CESTempFolder + Platform.ComputeHash(sFilePath).ToString();
            try
            {
                FileInStream = new ComStreamWrapper(VirtualStream);
                oCompressedFileStrm = new System.IO.FileStream(sTempEncryptedFile, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, nCopyBufferSize);
                Xceed.Zip.ReaderWriter.ZipItemLocalHeader oLocalHeader = new Xceed.Zip.ReaderWriter.ZipItemLocalHeader();
                oLocalHeader.CompressionLevel = Xceed.Compression.CompressionLevel.Normal;
                oLocalHeader.CompressionMethod = Xceed.Compression.CompressionMethod.Deflated;
                oLocalHeader.FileName = "\\" + (string.IsNullOrEmpty(sOriginalFilePath) ? Path.GetFileName(sFilePath) : Path.GetFileName(sOriginalFilePath));
                ZipWriter = new Xceed.Zip.ReaderWriter.ZipWriter(oCompressedFileStrm, true);
                ZipWriter.DefaultPasswordTextEncoding = System.Text.Encoding.UTF8; // fix accented chars issue
                ZipWriter.WriteItemLocalHeader(oLocalHeader);
            }

            #region catches
            catch (System.IO.FileNotFoundException exDNF)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exDNF.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                if (FileInStream != null)
                    FileInStream.Close();
                return null;
            }
            catch (UnauthorizedAccessException exUE)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exUE.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                if (FileInStream != null)
                    FileInStream.Close();
                return null;
            }
            catch (System.IO.IOException exIO)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogToFile("Exception while Copying " + exIO.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                if (FileInStream != null)
                    FileInStream.Close();
                return null;
            }

            #endregion
            try
            {
                long lCopiedByte = 0;
                buffer = new byte[nCopyBufferSize];
                nBytesRead = 0;
                bIsFinalBlock = false;

                if (FileInStream != null && oCompressedFileStrm != null)
                {
                    // Same do-while as the path overload: break at end of input, or exit when
                    // bDiskOutOfSpace reports a shortage.
                    do
                    {
                        ThMonitor();
                        if (bOperationPaused == true)
                        {
                            CoreStaticMembers.ologger.LogToFile("FileCompressor .... VprocessFiles ..... bOperationPaused == TRUE", GenieLog.LogActionStatus.Start, GenieLog.LogActionType.DATA);

                            try
                            {
                                oCompressedFileStrm.Close();
                                FileInStream.Close();
                                File.Delete(sTempEncryptedFile);
                            }
                            catch { }

                            return null;
                        }
                        nBytesRead = FileInStream.Read(buffer, 0, buffer.Length);
                        if (nBytesRead <= 0)
                        {
                            bIsFinalBlock = true;
                        }
                        if (bIsFinalBlock == true)
                        {
                            break;
                        }
                        ZipWriter.WriteItemData(buffer, 0, nBytesRead);
                        lCopiedByte += nBytesRead;
                        // Progress in this overload is always reported under sFilePath.
                        ReportedProgressEvent(sFilePath, ((double)lCopiedByte / (double)fsiSourceFile.Length) * 100, 100);
                    } while (!bDiskOutOfSpace(true));

                    // The end flag still false means a disk shortage stopped the loop, so the temp
                    // file is removed and null returned.
                    if (!bIsFinalBlock)
                    {
                        CoreStaticMembers.ologger.LogToFile(" !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! DISK OUT OF SPACE WHILE COPYING THE FILE :  " + fsiSourceFile.FullName + " !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        BakupPluginErrorOcurredEvent.BeginInvoke(DalvoniaErrorCodes.FileSystemError, "DISK FUll", null, null);
                        if (oCompressedFileStrm != null)
                            oCompressedFileStrm.Close();
                        if (FileInStream != null)
                            FileInStream.Close();
                        oCompressedFileStrm = null;
                        FileInStream = null;
                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!   BEGIN DELETE THE File: " + sTempEncryptedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        System.IO.File.Delete(sTempEncryptedFile);
                        CoreStaticMembers.ologger.LogToFile("!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!    END DELETE THE File: " + sTempEncryptedFile + "    Disk Full Exception !!!!!!!!!!!!!!!!!!!!!!!!!!", GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
                        FileProcessingCompletedEvent(fsiSourceFile.FullName, DalvoniaErrorCodes.FileNotFound, false);
                        return null;
                    }
                }

                // The archive is completed and the stream rewound, so the caller's first read
                // starts at the zip's first byte.
                ZipWriter.CloseZipFile();
                oCompressedFileStrm.Seek(0, SeekOrigin.Begin);
                oCompressedFileStrm.Flush();
                return oCompressedFileStrm;
            }
            #region catches
            catch (System.IO.IOException IOEx)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.FileNotFound, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + IOEx.Message, IOEx);
                // The temp output is the caller's only on success: here it is closed and removed.
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                vDeleteFailedFile(sTempEncryptedFile);
                return null;
            }
            catch (Exception ex)
            {
                FileProcessingCompletedEvent(sFilePath, DalvoniaErrorCodes.ExceptionOccurred, false);
                CoreStaticMembers.ologger.LogException("Exception while Copying File: " + sFilePath + ex.Message, ex);
                // The temp output is the caller's only on success: here it is closed and removed.
                if (oCompressedFileStrm != null)
                    oCompressedFileStrm.Close();
                vDeleteFailedFile(sTempEncryptedFile);
                return null;
            }
            #endregion
            finally
            {
                if (FileInStream != null)
                    FileInStream.Close();
                else
                    FileInStream = null;
            }
        }
        /// <summary>
        /// Deletes the file if it exists and only logs a failure, so cleanup never throws into the
        /// caller's catch block.
        /// </summary>
        private void vDeleteFailedFile(string sFilePath)
        {
            try
            {
                if (System.IO.File.Exists(sFilePath))
                    System.IO.File.Delete(sFilePath);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Cannot Delete the failed file : " + sFilePath + " Exc.Message ::: " + ex.Message, GenieLog.LogActionStatus.Error, GenieLog.LogActionType.ERROR);
            }
        }
        #endregion
        /// <summary>
        /// Time of the last real free-space measurement. DateTime(0) means none yet, so the next
        /// check measures at once, and each processing call resets it to that value.
        /// </summary>
        DateTime dtiCheckFreeSpaceTime = new System.DateTime(0);
        /// <summary>
        /// Public switch for hashing. While it is true, no HashGenerator is created, no hash thread
        /// runs and the handshake events are left alone, so sHash stays empty and descriptors fail
        /// for non-block files.
        /// </summary>
        public bool bCompressOnly = true;
    }
}
