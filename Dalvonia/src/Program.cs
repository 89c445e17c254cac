/*
 * Entry point of the unattended client. Main wraps nRunCommand and turns any exception into its
 * message on the console and exit code 1. nRunCommand applies -datapath first, then checks the
 * commands in a fixed order and runs only the first one present, reading the named file's text as
 * the request; with no command it prints the usage and returns 2. The settings, filters and data
 * handlers may ask for an immediate backup, which nRunNowIfAsked runs.
 */
using System;
using System.IO;
using Dalvonia.BackupManager;
using Dalvonia.InvisibleConfig;
using DalvoniaSharedLib;

namespace Dalvonia
{
    /// <summary>
    /// The client's start: parses its command line with Arguments and runs one unattended command
    /// on the request XML in the file the command names.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Printed when no command is recognized; -backup is the only command without a request
        /// file.
        /// </summary>
        public const string sUsage = "usage: Dalvonia.exe [-datapath DIR] -activate FILE | -settings FILE | -filters FILE | -data FILE | -listfiles FILE | -listversions FILE | -listpending FILE | -restore FILE | -backup";

        public static int Main(string[] args)
        {
            Arguments oArgs = new Arguments(args);
            try
            {
                return nRunCommand(oArgs);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Also reached when a request file is missing, since sReadRequest throws in that
                // case.
                return 1;
            }
        }

        static int nRunCommand(Arguments oArgs)
        {
            // Runs before any command check, so every command works against the given data path.
            if (oArgs["datapath"] != null)
            {
                Settings.SetDataPath(oArgs.GetValue("datapath"));
            }
            bool bResult;
            bool bNeedRestart;
            bool bRunNow;
            // The commands are tested in this order and only the first one present runs; with
            // -settings and -backup together, for example, -backup is ignored unless the settings
            // handler asks to run now.
            if (oArgs["activate"] != null)
            {
                DalvoniaErrorCodes eCode = new InvisibleActivation().ActivateMachine(sReadRequest(oArgs, "activate"));
                Console.WriteLine(sCodeText(eCode));
                // Exit code 0 only for NoError.
                return eCode == DalvoniaErrorCodes.NoError ? 0 : 1;
            }
            if (oArgs["settings"] != null)
            {
                bResult = new InvisibleSettings().ApplySettings(sReadRequest(oArgs, "settings"), out bNeedRestart, out bRunNow);
                Console.WriteLine("result={0} needRestart={1} shouldRunNow={2}", bResult, bNeedRestart, bRunNow);
                // bNeedRestart is only printed and does not affect the exit code.
                return nRunNowIfAsked(bResult, bRunNow);
            }
            if (oArgs["filters"] != null)
            {
                bResult = new InvisibleFilters().ApplyFilters(sReadRequest(oArgs, "filters"), out bNeedRestart, out bRunNow);
                Console.WriteLine("result={0} needRestart={1} shouldRunNow={2}", bResult, bNeedRestart, bRunNow);
                return nRunNowIfAsked(bResult, bRunNow);
            }
            if (oArgs["data"] != null)
            {
                bResult = new InvisibleDataSelection().ApplySelections(sReadRequest(oArgs, "data"), out bRunNow);
                Console.WriteLine("result={0} forceRunNow={1}", bResult, bRunNow);
                return nRunNowIfAsked(bResult, bRunNow);
            }
            if (oArgs["listfiles"] != null)
            {
                InvisibleListFiles.ListResponse oFiles = new InvisibleListFiles().ListFiles(sReadRequest(oArgs, "listfiles"));
                return nPrintList(oFiles.ErrorCode, oFiles.ErrorMessage, oFiles.ItemsXML);
            }
            if (oArgs["listversions"] != null)
            {
                InvisibleListVersions.ListResponse oVersions = new InvisibleListVersions().ListFiles(sReadRequest(oArgs, "listversions"));
                return nPrintList(oVersions.ErrorCode, oVersions.ErrorMessage, oVersions.ItemsXML);
            }
            if (oArgs["restore"] != null)
            {
                return nRestore(sReadRequest(oArgs, "restore"));
            }
            if (oArgs["listpending"] != null)
            {
                InvisibleListPendingFiles.ListResponse oResponse = new InvisibleListPendingFiles(new DalvoniaBackupManager()).ListFiles(sReadRequest(oArgs, "listpending"));
                Console.WriteLine(oResponse.ItemsXML);
                // Exits 0 whatever the listing holds, printing only its ItemsXML.
                return 0;
            }
            if (oArgs["backup"] != null)
            {
                return new DalvoniaBackupManager().nRunBackup();
            }
            Console.WriteLine(sUsage);
            // Exit code 2 sets a missing command apart from a failed one, which gives 1.
            return 2;
        }

        /// <summary>
        /// Lists the request's items through the service into a restore job, which keeps them in
        /// the snapshot database, and prints the files queued with the totals.
        /// </summary>
        static int nRestore(string sRequest)
        {
            // Without this machine's saved info nothing can be listed; the exception becomes exit
            // code 1 in Main.
            MachineInfo oInfo = new MachineInfo();
            if (!oInfo.bloadMachineInfoFromDisk())
            {
                throw new Exception("Failed Loading Device Information");
            }
            RestoreWorkers oWorker = RestoreWorkers.oParseRequest(sRequest, oInfo);
            // Gives the listing's code, or FileSystemError when a successful listing could not be
            // written to the snapshot database.
            DalvoniaErrorCodes eCode = oWorker.ePopulate(Settings.GetInstance()._DalvoniaPaths.SnapshotDBPath);
            // The list comes sorted by FilePath in ordinal order; each line holds the path, the
            // flat size and the target path, which prints empty unless VerifyFileDownload has set
            // it.
            foreach (System.Collections.Generic.KeyValuePair<ulong, RestoreFileInfoItem> kvItem in oWorker.lstGetRestoreList())
            {
                Console.WriteLine("{0}\t{1}\t{2}", kvItem.Value.FilePath, kvItem.Value.FileSizeFlat, kvItem.Value.sTargetPath);
            }
            // Each call to lstGetRestoreList builds a new sorted copy under the list lock.
            Console.WriteLine("files={0} copySize={1} downloadSize={2} result={3}", oWorker.lstGetRestoreList().Count,
                oWorker.nTotalCopySize, oWorker.nTotalDownloadSize, sCodeText(eCode));
            return eCode == DalvoniaErrorCodes.NoError ? 0 : 1;
        }

        /// <summary>
        /// The code's name and number; NoError, Success and ERR_SUCCESS share 0, so its name is
        /// written out.
        /// </summary>
        static string sCodeText(DalvoniaErrorCodes eCode)
        {
            // For example, NoError prints as "NoError (0)".
            return String.Format("{0} ({1})", eCode == DalvoniaErrorCodes.NoError ? "NoError" : eCode.ToString(), (int)eCode);
        }

        static int nPrintList(DalvoniaErrorCodes eCode, string sMessage, string sItemsXML)
        {
            // First line: the code and the message; second line: the items XML.
            Console.WriteLine("{0} {1}", sCodeText(eCode), sMessage);
            Console.WriteLine(sItemsXML);
            return eCode == DalvoniaErrorCodes.NoError ? 0 : 1;
        }

        static string sReadRequest(Arguments oArgs, string sCommand)
        {
            // The value given after the command flag names the request file.
            string sFile = oArgs.GetValue(sCommand);
            if (!File.Exists(sFile))
            {
                throw new FileNotFoundException("Request file not found: " + sFile);
            }
            // The whole file goes to the handler as one string.
            return File.ReadAllText(sFile);
        }

        /// <summary>
        /// Runs the backup at once (as -backup) when the handler asked for it; the exit code is 1
        /// when the handler failed, else the backup's.
        /// </summary>
        static int nRunNowIfAsked(bool bResult, bool bRunNow)
        {
            // Stays 0 when no backup is asked for, so a successful handler without a run exits 0.
            int nBackupResult = 0;
            if (bRunNow)
            {
                nBackupResult = new DalvoniaBackupManager().nRunBackup();
            }
            // For example, a failed handler with bRunNow set still runs the backup but exits 1,
            // while a successful one whose backup returns 3 exits 3.
            return bResult ? nBackupResult : 1;
        }
    }
}
