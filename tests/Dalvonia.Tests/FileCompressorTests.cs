/*
 * Tests FileCompressor, which stages files into the data folder's Cache folder; some tests call it
 * directly, others go through DalvoniaBackupManager and TestRun. Each test builds a fresh data
 * folder with vSetUp. Its Config.xml sets the app config values, an optional encrypted plan and
 * the CES switch, and then Settings is pointed at the folder. oCompressor wires the plugin's
 * events into a list of outcomes and feeds it the manager's plugin settings. The checks look at
 * the staged files, their .gsxml descriptors (hash and flags), the CES metadata and the reported
 * outcomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using Dalvonia.BackupManager;
using Dalvonia.DataXMlHandler;
using DalvoniaSharedLib;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Dalvonia.Tests
{
    /// <summary>
    /// Shares the Settings collection with ActivationTests, which also repoints Settings, so xUnit
    /// does not run them in parallel.
    /// </summary>
    [Collection("Settings")]
    public class FileCompressorTests
    {
        private readonly string sDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private string sCache { get { return Path.Combine(sDir, "Cache"); } }

        /// <summary>
        /// A data folder whose Config.xml holds the given AppConfig values, an encrypted plan with
        /// password "pw" when bEncrypted, and CES on when bCES.
        /// </summary>
        private void vSetUp(string sAppConfig, bool bEncrypted, bool bCES = false)
        {
            Directory.CreateDirectory(sDir);
            // CPUMode TurboMode is always written; the plan and CES parts follow bEncrypted and
            // bCES.
            File.WriteAllText(Path.Combine(sDir, "Config.xml"), "<Settings><AppConfig><CPUMode>TurboMode</CPUMode>" + sAppConfig + "</AppConfig>"
                + (bEncrypted ? "<OnlineSettings><AccountPlan>Encrypted</AccountPlan><EncryptionPassword>pw</EncryptionPassword></OnlineSettings>" : "")
                + "<CESConfig><CESEnabled>" + (bCES ? "1" : "0") + "</CESEnabled></CESConfig></Settings>");
            Settings.SetDataPath(sDir);
            Directory.CreateDirectory(sCache);
        }

        private string sFile(string sName, int nLength, char cFill = 'a')
        {
            string sPath = Path.Combine(sDir, sName);
            // nLength - 1 fill characters plus a newline make exactly nLength bytes, because
            // File.WriteAllText writes UTF-8 without a byte order mark. For example, report.txt
            // becomes 5000 bytes.
            File.WriteAllText(sPath, new string(cFill, nLength - 1) + "\n");
            return sPath;
        }

        private FileCompressor oCompressor(List<string> lstOutcomes)
        {
            FileCompressor oPlugin = new FileCompressor();
            oPlugin.ReportedProgressEvent += (s, d, n) => { };
            // Each completion is recorded as the numeric outcome and the file name, so "0 a.txt"
            // is outcome 0 for a.txt.
            oPlugin.FileProcessingCompletedEvent += (s, e, b) => lstOutcomes.Add((int)e + " " + Path.GetFileName(s));
            oPlugin.BakupPluginErrorOcurredEvent += (e, s) => lstOutcomes.Add(e.ToString());
            // The settings come from the manager's own plugin settings document, and bSetSettings
            // must accept them.
            Assert.True(oPlugin.bSetSettings(new DalvoniaBackupManager().xDocBuildPluginSettings()));
            return oPlugin;
        }

        private static string sMd5(string sPath)
        {
            // Lowercase hex MD5 of the whole file, the form that .gsxml FileHash holds; the CES
            // test upper-cases it.
            return BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(sPath))).Replace("-", "").ToLower();
        }

        private static string sFileHash(string sMetadataPath)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sMetadataPath);
            return xDoc.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText;
        }

        private static FilesExtensions oRule(bool bStreamable, params string[] arrExtensions)
        {
            FilesExtensions oGroup = new FilesExtensions();
            oGroup.bIsStreamable = bStreamable;
            foreach (string sExtension in arrExtensions)
            {
                oGroup.vAddExtension(sExtension);
            }
            return oGroup;
        }

        [Fact]
        public void BackupStagesEncryptedZipWithMetadataAndCopiesStreamableRaw()
        {
            vSetUp("", true);
            string sText = sFile("report.txt", 5000);
            string sTiny = sFile("tiny.log", 100);
            // report.txt is 5000 bytes, tiny.log 100 bytes and song.mp3 3000 bytes. The Music rule
            // below marks mp3 as streamable.
            string sSong = sFile("song.mp3", 3000, 'm');
            Dictionary<FilesExtensionsTypes, FilesExtensions> dicRules = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            dicRules[FilesExtensionsTypes.Music] = oRule(true, "mp3");

            Assert.Equal(3, new DalvoniaBackupManager().nStageFiles(new[] { sText, sTiny, sSong }, dicRules));

            // The zip keeps the .txt extension. Opened with password pw, its single entry is
            // encrypted and holds the original text.
            string sZip = Directory.GetFiles(sCache, "*.txt")[0];
            using (ZipFile oZip = new ZipFile(sZip))
            {
                oZip.Password = "pw";
                Assert.True(oZip[0].IsCrypted);
                Assert.Equal(File.ReadAllText(sText), new StreamReader(oZip.GetInputStream(oZip[0])).ReadToEnd());
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sZip + ".gsxml");
            Assert.Equal(sMd5(sText), xDoc.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText);
            // Flags 3 on the 5000-byte text file that was zipped.
            Assert.Equal("3", xDoc.SelectSingleNode("OnlineApi/GSXml/Flags").InnerText);
            // A file of 1024 bytes or less is zipped yet flagged as not compressed.
            xDoc.Load(Directory.GetFiles(sCache, "*.log.gsxml")[0]);
            Assert.Equal("1", xDoc.SelectSingleNode("OnlineApi/GSXml/Flags").InnerText);
            // The streamable mp3 is copied byte for byte, not zipped, even on an encrypted plan.
            Assert.Equal(File.ReadAllBytes(sSong), File.ReadAllBytes(Directory.GetFiles(sCache, "*.mp3")[0]));
        }

        [Fact]
        public void DataSelectionThatAsksToRunNowStagesThePendingFilesFromTheStart()
        {
            vSetUp("", false);
            // A new folder with two files is sent as a data request through TestRun.nRunRequest.
            // Exit code 0, output saying both files were staged, and two descriptors in Cache show
            // the request ran staging at once.
            string sTree = TestRun.sNewFolder();
            File.WriteAllText(Path.Combine(sTree, "a.txt"), "a");
            File.WriteAllText(Path.Combine(sTree, "b.doc"), "b");
            string sOut;
            Assert.Equal(0, TestRun.nRunRequest(sDir, "data", "<root><data><paths><item path='" + sTree + "' folder='1'/></paths></data></root>", out sOut));
            Assert.Contains("staged 2 of 2 files", sOut);
            Assert.Equal(2, Directory.GetFiles(sCache, "*.gsxml").Length);
        }

        [Fact]
        public void CompressFileFollowsSizeEncryptionAndTypeRules()
        {
            // From the asserts below: with these limits a 100-byte file is zipped by size and a
            // 2000-byte file is not. A thumbnail type needs at least 600 bytes (the 500 limit
            // here) to be copied raw.
            vSetUp("<MaxFileSizeToCompress>1000</MaxFileSizeToCompress><ThumbnailMinFileSize>500</ThumbnailMinFileSize>", false);
            FileInfo fiSmall = new FileInfo(sFile("s.jpg", 100));
            FileInfo fiMid = new FileInfo(sFile("m.jpg", 600));
            FileInfo fiBig = new FileInfo(sFile("b.jpg", 2000));
            // No rule: size decides, encryption always zips.
            Assert.True(FileCompressor.CompressFile(null, fiSmall, false));
            Assert.False(FileCompressor.CompressFile(null, fiBig, false));
            Assert.True(FileCompressor.CompressFile(null, fiBig, true));
            FilesExtensions oStream = oRule(true, "jpg");
            // A streamable rule keeps the big file raw; bForceCompress turns that into a zip.
            Assert.False(FileCompressor.CompressFile(oStream, fiBig, false));
            oStream.bForceCompress = true;
            Assert.True(FileCompressor.CompressFile(oStream, fiBig, false));
            // A streamable rule wins over encryption: the small file is copied raw.
            Assert.False(FileCompressor.CompressFile(oRule(true, "jpg"), fiSmall, true));
            // A rule that is not streamable zips.
            Assert.True(FileCompressor.CompressFile(oRule(false, "jpg"), fiSmall, false));
            // Thumbnail types are copied raw only when big enough to get a thumbnail.
            FilesExtensions oThumbs = oRule(true, "jpg");
            oThumbs.bGenerateThumbnail = true;
            // Thumbnail rule: the 100-byte file is below 500 and zipped, the 600-byte file is
            // above it and raw.
            Assert.True(FileCompressor.CompressFile(oThumbs, fiSmall, false));
            Assert.False(FileCompressor.CompressFile(oThumbs, fiMid, false));
            // Streaming off zips streamable types unless they skip compression.
            Settings.GetInstance()._Configurations.EnableStream = false;
            // With EnableStream false the streamable jpg is zipped, but bSkipCompression still
            // keeps it raw.
            Assert.True(FileCompressor.CompressFile(oRule(true, "jpg"), fiSmall, false));
            FilesExtensions oSkip = oRule(true, "jpg");
            oSkip.bSkipCompression = true;
            Assert.False(FileCompressor.CompressFile(oSkip, fiSmall, false));
        }

        [Fact]
        public void SetSettingsWithMissingNodeRaisesPluginErrorAndFails()
        {
            vSetUp("", false);
            List<string> lstErrors = new List<string>();
            FileCompressor oPlugin = new FileCompressor();
            oPlugin.BakupPluginErrorOcurredEvent += (e, s) => lstErrors.Add(e.ToString());
            XmlDocument xDoc = new DalvoniaBackupManager().xDocBuildPluginSettings();
            // Removing DiskSpaceLimit from otherwise valid settings makes bSetSettings fail with a
            // single GeneralError.
            XmlNode xnLimit = xDoc.SelectSingleNode("Root/Settings/DiskSpaceLimit");
            xnLimit.ParentNode.RemoveChild(xnLimit);
            Assert.False(oPlugin.bSetSettings(xDoc));
            Assert.Equal(new[] { "GeneralError" }, lstErrors);
        }

        [Fact]
        public void PauseStopsEveryFileUntilResume()
        {
            vSetUp("", false);
            List<string> lstOutcomes = new List<string>();
            FileCompressor oPlugin = oCompressor(lstOutcomes);
            FileInfo fiFile = new FileInfo(sFile("a.txt", 2000));
            bool bAborted;
            // While paused, vProcessFile returns an empty string, sets bAborted, writes nothing to
            // Cache and reports no outcome. After vResume the same file stages, and only that run
            // is reported.
            oPlugin.vPause();
            Assert.Equal("", oPlugin.vProcessFile(fiFile, "a", false, out bAborted));
            Assert.True(bAborted);
            Assert.Empty(Directory.GetFiles(sCache));
            oPlugin.vResume();
            Assert.True(File.Exists(oPlugin.vProcessFile(fiFile, "a", false, out bAborted)));
            Assert.False(bAborted);
            Assert.Equal(new[] { "0 a.txt" }, lstOutcomes);
        }

        [Fact]
        public void AbortFileStopsOnlyTheFileBeingProcessed()
        {
            // A 256-byte copy buffer and 2000-byte files are the setup under which the progress
            // handler aborts b.txt while it is being processed.
            vSetUp("<CopyBufferSize>256</CopyBufferSize>", false);
            List<string> lstOutcomes = new List<string>();
            FileCompressor oPlugin = oCompressor(lstOutcomes);
            oPlugin.bCompressOnly = false;
            string sA = sFile("a.txt", 2000);
            string sB = sFile("b.txt", 2000, 'b');
            string sAbortPath = sB;
            // Every progress report asks to abort the path held in sAbortPath. Only b.txt matches,
            // so a.txt stages, while b.txt returns empty with bAborted false and leaves nothing in
            // Cache.
            oPlugin.ReportedProgressEvent += (s, d, n) => oPlugin.vAbortFile(sAbortPath);
            bool bAborted;
            Assert.True(File.Exists(oPlugin.vProcessFile(new FileInfo(sA), "a", false, out bAborted)));
            Assert.Equal("", oPlugin.vProcessFile(new FileInfo(sB), "b", false, out bAborted));
            Assert.False(bAborted);
            Assert.False(File.Exists(Path.Combine(sCache, "b.txt")));
            // The abort clears the pause and ends the aborted file's hash thread, so the next file
            // runs with a hash of its own.
            sAbortPath = "";
            // Runs on a worker with a 20-second limit, so a hang fails the test instead of
            // blocking it. Passing true yields a .gsxml whose hash must be b.txt's own.
            System.Threading.Tasks.Task<string> oNext = System.Threading.Tasks.Task.Run(() => { bool b; return oPlugin.vProcessFile(new FileInfo(sB), "b", true, out b); });
            Assert.True(oNext.Wait(20000));
            Assert.Equal(sMd5(sB), sFileHash(oNext.Result + ".gsxml"));
            // The aborted attempt adds no outcome.
            Assert.Equal(new[] { "0 a.txt", "0 b.txt" }, lstOutcomes);
        }

        [Fact]
        public void VolumePathOverloadReadsTheVolumeButNamesAfterTheFile()
        {
            vSetUp("", false);
            List<string> lstOutcomes = new List<string>();
            string sName = sFile("doc.txt", 1500, 'n');
            string sVolume = sFile("snapshot.bin", 1500, 'v');
            bool bAborted;
            // Both files are 1500 bytes but filled differently. The result is Cache/7.txt, named
            // from the id "7" and the name file's extension. It holds the volume's bytes, and the
            // outcome is reported under doc.txt.
            string sStaged = oCompressor(lstOutcomes).vProcessFile(sName, sVolume, "7", false, out bAborted, null, null, true);
            Assert.Equal(Path.Combine(sCache, "7.txt"), sStaged);
            Assert.Equal(File.ReadAllBytes(sVolume), File.ReadAllBytes(sStaged));
            Assert.Equal(new[] { "0 doc.txt" }, lstOutcomes);
        }

        [Fact]
        public void CesNamesStagedFilesBySequenceAndRecordsTheirHash()
        {
            vSetUp("", true, true);
            List<string> lstOutcomes = new List<string>();
            FileCompressor oPlugin = oCompressor(lstOutcomes);
            bool bAborted;
            // Under CES, staged files take the sequence numbers 1 and 2 as names, with no
            // extension.
            Assert.Equal(Path.Combine(sCache, "1"), oPlugin.vProcessFile(new FileInfo(sFile("a.txt", 3000)), "a", false, out bAborted));
            Assert.Equal(Path.Combine(sCache, "2"), oPlugin.vProcessFile(new FileInfo(sFile("b.mp3", 3000)), "b", false, out bAborted));
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(Settings.GetInstance()._DalvoniaPaths.CESMetaDataPath);
            XmlNodeList xnlFiles = xDoc.SelectNodes("CESMetaData/File");
            Assert.Equal(2, xnlFiles.Count);
            Assert.Equal("2", xnlFiles[1].Attributes["Sequence"].Value);
            // EncryptedFileHash is the upper-case MD5 of the staged file, not of the source.
            Assert.Equal(sMd5(Path.Combine(sCache, "2")).ToUpper(), xnlFiles[1].Attributes["EncryptedFileHash"].Value);
            // Metadata of a file given without file info: no descriptor is kept under CES.
            oPlugin.bCompressOnly = false;
            oPlugin.vProcessFile(new FileInfo(sFile("c.txt", 3000)), "c", true, out bAborted);
            // c.txt is still reported, with outcome 0.
            Assert.Equal("0 c.txt", lstOutcomes[lstOutcomes.Count - 1]);
        }

        private static CompressorFileInfo oInfo(string sPath, bool bBlockLevel)
        {
            return new CompressorFileInfo { sOriginalFilePath = sPath, SourceFileInfo = new FileInfo(sPath), bIsBlockLevel = bBlockLevel };
        }

        [Fact]
        public void FileInfoOverloadReportsAFileOnceAndSavesNoDescriptorWithoutItsOwnHash()
        {
            vSetUp("", false);
            List<string> lstOutcomes = new List<string>();
            FileCompressor oPlugin = oCompressor(lstOutcomes);
            oPlugin.bCompressOnly = false;
            bool bAborted;
            string sSmall = sFile("small.txt", 2000);
            // For a 2000-byte file, the descriptor's hash is the source file's MD5.
            string sStaged = oPlugin.vProcessFile(oInfo(sSmall, false), "s", true, out bAborted);
            Assert.Equal(sMd5(sSmall), sFileHash(sStaged + ".gsxml"));
            // Over 1 MB nothing is hashed: a block-level file's descriptor has no hash, a plain file gets none.
            sStaged = oPlugin.vProcessFile(oInfo(sFile("big.bin", 1100000), true), "b", true, out bAborted);
            // The block-level file over 1 MB gets a descriptor with an empty FileHash.
            Assert.Equal("", sFileHash(sStaged + ".gsxml"));
            sStaged = oPlugin.vProcessFile(oInfo(sFile("plain.bin", 1100000), false), "p", true, out bAborted);
            // The plain file over 1 MB gets no .gsxml and no reported outcome, so the list ends at
            // big.bin.
            Assert.False(File.Exists(sStaged + ".gsxml"));
            Assert.Equal(new[] { "0 small.txt", "0 big.bin" }, lstOutcomes);
        }
    }
}
