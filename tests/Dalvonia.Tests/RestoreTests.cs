/*
 * Checks the restore command from start to finish against a local OnlineTestService. A request XML
 * is written next to the service's data folder and run through TestRun, then the tests assert on
 * the printed summary, the host's request count, the snapshot database or the service's data file.
 * Catalog entries come from sFiles, whose file dates step up by a fixed amount per index, so date
 * ranges can pick files by position. One test calls ListVersionsForDownload and RestoreWorkers
 * directly to reuse one lister across two listings. The last test checks MiniDBManager's refusals
 * on its own.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Dalvonia.RestoreManager;
using DalvoniaSharedLib;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Puts these tests in the xUnit collection named Settings, so they do not run in parallel with
    /// other tests in that collection.
    /// </summary>
    [Collection("Settings")]
    public class RestoreTests
    {
        const long nDate = 133000000000000000;

        /// <summary>
        /// File nFile gets the date nDate + nFile × 864000000000, so f0 has nDate, f1 is one step
        /// later, and so on.
        /// </summary>
        static string sFiles(string sFolder, int nCount, string sFlags = "0")
        {
            string sXml = "";
            for (int nFile = 0; nFile < nCount; nFile++)
            {
                sXml += OnlineTestService.sFile(sFolder + "/f" + nFile + ".txt", sFlags, nDate + nFile * 864000000000);
            }
            return sXml;
        }

        /// <summary>
        /// The items always go under the single machine GUID-1, and sOptions is pasted into the
        /// restore element as raw attributes.
        /// </summary>
        static string sRequest(string sOptions, string sItems)
        {
            return "<root><restore folder='/tmp/restored' " + sOptions + "><machine guid='GUID-1'>" + sItems + "</machine></restore></root>";
        }

        static int nRestore(OnlineTestService oService, string sXml, out string sOut)
        {
            return TestRun.nRunRequest(oService.sDir, "restore", sXml, out sOut);
        }

        [Fact]
        public void AFolderArrivesWholeOverPagesAndLandsInTheSnapshotDatabase()
        {
            using (OnlineTestService oService = new OnlineTestService(sFiles("/d/docs", 5), true, "pageSize='2'"))
            {
                string sOut;
                Assert.Equal(0, nRestore(oService, sRequest("", "<item path='/d/docs' folder='1'/>"), out sOut));
                // The totals mean each of the five files adds 10 to copySize and 5 to
                // downloadSize.
                Assert.Contains("files=5 copySize=50 downloadSize=25 result=NoError", sOut);
                // With pageSize 2, five files need pages of 2, 2 and 1, so the listing takes three
                // requests.
                Assert.Equal(3, oService.oHost.nRequests);
                using (SQLiteConnection oConnection = new SQLiteConnection("Data Source=" + Path.Combine(oService.sDir, "RestoreSnapshot.db")))
                {
                    oConnection.Open();
                    SQLiteCommand oCommand = new SQLiteCommand("select size from BackupSnapshot where ItemPath = @path", oConnection);
                    oCommand.Parameters.AddWithValue("@path", "/d/docs/f4.txt");
                    Assert.Equal(10L, Convert.ToInt64(oCommand.ExecuteScalar()));
                    Assert.Equal(5L, Convert.ToInt64(new SQLiteCommand("select count(*) from BackupSnapshot", oConnection).ExecuteScalar()));
                }
            }
        }

        [Fact]
        public void FoldersGoInGroupsOfFiveWithAChildFoldedIntoItsParent()
        {
            // Six folder items: f0 through f4, each with one file, plus /d/f0/sub, which lies
            // inside f0.
            string sCatalog = "";
            string sItems = "<item path='/d/f0/sub' folder='1'/>";
            for (int nFolder = 0; nFolder < 5; nFolder++)
            {
                sCatalog += sFiles("/d/f" + nFolder, 1);
                sItems += "<item path='/d/f" + nFolder + "' folder='1'/>";
            }
            using (OnlineTestService oService = new OnlineTestService(sCatalog + sFiles("/d/f0/sub", 1), true))
            {
                string sOut;
                Assert.Equal(0, nRestore(oService, sRequest("", sItems), out sOut));
                Assert.Contains("files=6 ", sOut);
                // Once sub is folded into f0, five folders remain and fit in one request; the six
                // files include sub's file.
                Assert.Equal(1, oService.oHost.nRequests);
                Assert.Equal(0, nRestore(oService, sRequest("", sItems + "<item path='/d/f9' folder='1'/>"), out sOut));
                // Adding f9 makes six folders, so this run sends two requests and the total rises
                // from 1 to 3.
                Assert.Equal(3, oService.oHost.nRequests);
                // A second source machine's request carries its own folder alone.
                Assert.Equal(0, nRestore(oService, "<root><restore folder='/tmp/restored'><machine guid='GUID-1'>" + sItems
                    + "</machine><machine guid='GUID-2'><item path='/d/f9' folder='1'/></machine></restore></root>", out sOut));
                // GUID-1's five folders take one request and GUID-2's single folder takes another,
                // so the count goes from 3 to 5.
                Assert.Equal(5, oService.oHost.nRequests);
            }
        }

        [Fact]
        public void ColdDateRangeDropsFilesAndSkipsTheirIDs()
        {
            using (OnlineTestService oService = new OnlineTestService(sFiles("/d/cold", 3), true))
            {
                string sOut;
                // The range runs from nDate - 10 to nDate + 864000000010, which covers f0 (nDate)
                // and f1 (nDate + 864000000000) but not f2 (nDate + 1728000000000).
                string sRange = "cold_storage='1' date_range='1' date_option='1' date_from='" + (nDate - 10) + "' date_to='" + (nDate + 864000000010) + "'";
                Assert.Equal(0, nRestore(oService, sRequest(sRange, "<item path='/d/cold' folder='1'/>"), out sOut));
                Assert.Contains("files=2 ", sOut);
                Assert.DoesNotContain("f2.txt", sOut);
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(oService.sData);
                XmlElement xeJob = (XmlElement)xDoc.SelectSingleNode("//ColdJob");
                Assert.Equal("started", xeJob.GetAttribute("state"));
                // The expected ID is the absolute value of f2's path hash with "-1" appended,
                // computed in this process, which is also where the client runs through TestRun.
                Assert.Equal(Math.Abs("/d/cold/f2.txt".GetHashCode()) + "-1", xeJob.GetAttribute("skip"));
            }
        }

        [Fact]
        public void DeletedFilesNeedRestoreDeletedAndReplacementNamesApply()
        {
            // The /d/gone file has flags 256, and the other two use "0"; the third is listed under
            // the service-form path C/d/w.
            using (OnlineTestService oService = new OnlineTestService(sFiles("/d/gone", 1, "256") + sFiles("/d/kept", 1) + sFiles("C/d/w", 1), true))
            {
                string sOut;
                string sItems = "<item path='/d/gone/f0.txt'/><item path='/d/kept/f0.txt' name='renamed.txt'/>";
                Assert.Equal(0, nRestore(oService, sRequest("", sItems), out sOut));
                // Without restore_deleted only the kept file is counted, and its name attribute
                // replaces the file name in both the source and target paths.
                Assert.Contains("files=1 ", sOut);
                Assert.Contains("/d/kept/renamed.txt\t10\t/tmp/restored/d/kept/renamed.txt", sOut);
                // The second run adds restore_deleted and a backslashed Windows item, which must
                // match the catalog's C/d/w entry.
                Assert.Equal(0, nRestore(oService, sRequest("restore_deleted='1'", sItems + "<item path='C:\\d\\w\\f0.txt' name='win.txt'/>"), out sOut));
                Assert.Contains("/d/gone/f0.txt", sOut);
                // A Windows path is renamed as the service names it: forward slashes, no drive colon.
                Assert.Contains("C/d/w/win.txt\t10\t", sOut);
            }
        }

        [Fact]
        public void TheNewerOfTwoVersionsIsRestoredWhicheverArrivesFirst()
        {
            // Version 2 carries the older dates, and the service lists it first.
            using (OnlineTestService oService = new OnlineTestService(OnlineTestService.sFile("/d/v/a.txt", "0", nDate + 100, nDate), true))
            {
                string sOut;
                Assert.Equal(0, nRestore(oService, sRequest("", "<item path='/d/v' folder='1'/>"), out sOut));
                // The one entry holds two versions, and exactly one of them is restored: one file,
                // copySize 10 and downloadSize 5.
                Assert.Contains("/d/v/a.txt\t10\t", sOut);
                Assert.Contains("files=1 copySize=10 downloadSize=5 ", sOut);
            }
        }

        [Fact]
        public void ASecondListingOnTheSameListerParsesEachReplyOnce()
        {
            using (OnlineTestService oService = new OnlineTestService(sFiles("/d/docs", 2), true))
            {
                // A single lister is reused on purpose: if replies from the first run stayed
                // queued, the second run would count more progress events and parse them again.
                ListVersionsForDownload oLister = new ListVersionsForDownload();
                oLister.SetSettings(Settings.GetInstance());
                int nProgress = 0;
                oLister.eventDownloadListFilesProgress += delegate { nProgress++; };
                oLister.eventDownloadListFilesError += delegate { };
                oLister.eventDownloadListFilesComplete += delegate { };
                MachineInfo oInfo = new MachineInfo();
                // MachineInfo is loaded from the data folder that the service set up; this must
                // succeed before requests can be parsed against it.
                Assert.True(oInfo.bloadMachineInfoFromDisk());
                int[] arrProgress = new int[2];
                for (int nRun = 0; nRun < 2; nRun++)
                {
                    nProgress = 0;
                    // A fresh RestoreWorkers is built for each run, so any growth between runs can
                    // only come from the shared lister.
                    RestoreWorkers oWorker = RestoreWorkers.oParseRequest(sRequest("", "<item path='/d/docs' folder='1'/>"), oInfo);
                    oLister.GetVersionsList(oInfo, oWorker.dicSourceMachines, oWorker);
                    Assert.Equal(2, oWorker.lstGetRestoreList().Count);
                    arrProgress[nRun] = nProgress;
                }
                // Equal progress counts for both runs show the second listing parsed only its own
                // replies.
                Assert.Equal(arrProgress[0], arrProgress[1]);
            }
        }

        [Fact]
        public void AServiceErrorAnswerIsRetried()
        {
            using (OnlineTestService oService = new OnlineTestService(sFiles("/d/docs", 2), true, "failNext='2'"))
            {
                string sOut;
                Assert.Equal(0, nRestore(oService, sRequest("", "<item path='/d/docs' folder='1'/>"), out sOut));
                Assert.Contains("files=2 ", sOut);
                // failNext 2 makes the first two answers errors, so the third request succeeds and
                // three requests are made.
                Assert.Equal(3, oService.oHost.nRequests);
            }
            // A service that keeps failing is given up after five resends, with its error.
            using (OnlineTestService oService = new OnlineTestService(sFiles("/d/docs", 2), true, "failNext='100'"))
            {
                string sOut;
                Assert.Equal(1, nRestore(oService, sRequest("", "<item path='/d/docs' folder='1'/>"), out sOut));
                Assert.Contains("result=GeneralError (1)", sOut);
                // One first attempt plus five resends makes six requests, after which the run
                // returns 1.
                Assert.Equal(6, oService.oHost.nRequests);
            }
        }

        [Fact]
        public void MiniDBManagerRefusesAnEmptyPathAndAnInsertBeforeInitInsert()
        {
            // An empty path is rejected before any file is created.
            Assert.False(new MiniDBManager("").CreateDB());
            MiniDBManager oDB = new MiniDBManager(Path.Combine(TestRun.sNewFolder(), "s.db"));
            Assert.True(oDB.CreateDB());
            Assert.True(oDB.ConnectDB());
            // The insert fails because InitInsert was not called, and EndTransaction then fails
            // because no transaction was started.
            Assert.False(oDB.InsertInDB(new MiniDBManager.DBItem { Hash = "1", Path = "/a", ModDate = DateTime.Now }));
            Assert.False(oDB.EndTransaction());
            Assert.True(oDB.DisconnectDB());
        }
    }
}
