/*
 * Tests for pending-file listing and the rule loading behind it, on real files under a temp root
 * that is new for each test instance. One test runs data, filters and listpending requests through
 * Program.Main with console output captured. It then pages through the pending list with base64
 * markers. The other tests use DataXMLHandler directly: they write Data.xml, Policy.xml or
 * Filters.xml first, then load and merge rules and check them or scan with them. They also check
 * stream-rule lists from Settings, ScanOptions exclusion, and marker edge cases of
 * InvisibleListPendingFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Dalvonia.BackupManager;
using Dalvonia.DataXMlHandler;
using Dalvonia.InvisibleConfig;
using DalvoniaSharedLib;
using Scanner;
using Xunit;

namespace Dalvonia.Tests
{
    [Collection("Settings")]
    public class PendingListTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root and data
        /// folder.
        /// </summary>
        private readonly string sRoot = Path.Combine(Path.GetTempPath(), "pending-" + Guid.NewGuid().ToString("N"));
        private string sData { get { return Path.Combine(sRoot, "data"); } }

        /// <summary>
        /// Creates any missing folders and writes the file. The default text "x" makes a one-byte
        /// file, and the return value is the full path.
        /// </summary>
        private string sFile(string sRelative, string sText = "x")
        {
            string sPath = Path.Combine(sRoot, sRelative);
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
            File.WriteAllText(sPath, sText);
            return sPath;
        }

        private static string sQ(string sPath) { return "'" + sPath + "'"; }

        /// <summary>
        /// Writes the request to req.xml and runs Main with the quoted data path and command
        /// switch. Console output is captured, and the old writer is put back in finally even if
        /// the exit-code assert fails.
        /// </summary>
        private string sRun(string sCommand, string sRequest)
        {
            string sRequestFile = sFile("req.xml", sRequest);
            TextWriter oOld = Console.Out;
            StringWriter oOut = new StringWriter();
            Console.SetOut(oOut);
            try
            {
                Assert.Equal(0, Program.Main(new[] { "-datapath", sQ(sData), "-" + sCommand, sQ(sRequestFile) }));
            }
            finally
            {
                Console.SetOut(oOld);
            }
            return oOut.ToString().Trim();
        }

        private static List<string> lstPaths(string sItemsXml)
        {
            List<string> lstResult = new List<string>();
            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.LoadXml(sItemsXml);
            foreach (System.Xml.XmlNode xn in xDoc.SelectNodes("root/items/@path|root/items/path"))
            {
                // The path may come as an attribute or an element. IndexOf("tree")+5 skips "tree"
                // and the separator after it, leaving paths like "docs/a.txt".
                lstResult.Add(xn.InnerText.Substring(xn.InnerText.IndexOf("tree") + 5));
            }
            return lstResult;
        }

        private static string sMarker(string sItemsXml)
        {
            // 8 is the length of "<Marker>". The base64 text between the tags is decoded as ASCII.
            int nStart = sItemsXml.IndexOf("<Marker>") + 8;
            return Encoding.ASCII.GetString(Convert.FromBase64String(sItemsXml.Substring(nStart, sItemsXml.IndexOf("</Marker>") - nStart)));
        }

        [Fact]
        public void DataThenListPendingPagesTheSelectionLessFiltersAndAutoExclude()
        {
            string sTree = Path.Combine(sRoot, "tree");
            foreach (string s in new[] { "docs/a.txt", "docs/b.doc", "docs/c.tmp", "docs/sub/d.txt", "pics/p.jpg", "pics/q.png", "pics/thumbs/t.jpg" })
            {
                sFile("tree/" + s);
            }
            // The docs folder is given without a trailing slash and pics with one; both must
            // select their files.
            sRun("data", "<root><data><forcerunbackup>false</forcerunbackup><paths><item path=\"" + sTree + "/docs\" folder=\"1\"/>"
                + "<item path=\"" + sTree + "/pics/\" folder=\"1\"/></paths></data></root>");
            sRun("filters", "<root><filters><filter path=\"" + sTree + "/docs\" mask=\"*.tmp\"/><forcerunbackup>false</forcerunbackup></filters></root>");
            // Written straight into the data folder, this excludes pics/thumbs and its subfolders.
            sFile("data/AutoExclude.xml", "<Data><Item path=\"" + sTree + "/pics/thumbs\" includeSub=\"1\" type=\"1\"/></Data>");

            List<string> lstAll = new List<string>();
            string sNext = "";
            List<string> lstMarkers = new List<string>();
            // Seven files, less c.tmp and t.jpg, leave five, so pages of limit 2 hold 2, 2 and 1
            // entries.
            for (int i = 0; i < 3; i++)
            {
                string sOut = sRun("listpending", "<root><list><query></query><limit>2</limit><marker>" + sNext + "</marker></list></root>");
                lstAll.AddRange(lstPaths(sOut));
                lstMarkers.Add(sMarker(sOut));
                // Each decoded marker is encoded to base64 again and sent with the next request.
                sNext = Convert.ToBase64String(Encoding.ASCII.GetBytes(lstMarkers[i]));
                // Reads 4 characters ("True") on the first two pages and 5 ("False") on the last.
                Assert.Equal(i < 2 ? "True" : "False", sOut.Substring(sOut.IndexOf("<IsThereMore>") + 13, i < 2 ? 4 : 5));
            }
            Assert.Equal(new[] { "docs/a.txt", "docs/b.doc", "docs/sub/d.txt", "pics/p.jpg", "pics/q.png" }, lstAll);
            // Markers are running counts, 2 then 4, and the last page returns ulong.MaxValue as
            // its end marker.
            Assert.Equal(new[] { "2", "4", ulong.MaxValue.ToString() }, lstMarkers);

            // A query holding a folder path limits the list to that subtree.
            string sSub = sRun("listpending", "<root><list><query>" + sTree + "/docs/sub/</query></list></root>");
            Assert.Equal(new[] { "docs/sub/d.txt" }, lstPaths(sSub));
        }

        /// <summary>
        /// Points Settings at the data folder, writes Data.xml with the given items, then builds a
        /// handler on the Policy.xml path that fills the given list.
        /// </summary>
        private DataXMLHandler oHandler(BackupList oList, string sDataXml)
        {
            Settings.SetDataPath(sData);
            File.WriteAllText(Settings.GetInstance()._DalvoniaPaths.DataXMLPath, "<Data>" + sDataXml + "</Data>");
            return new DataXMLHandler(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath, oList);
        }

        private string sItem(string sFolder, string sMask, string sMaskType = "0")
        {
            // Mask type defaults to "0", and type "0" marks a folder item.
            return "<Item path=\"" + Path.Combine(sRoot, sFolder) + "\" mask=\"" + sMask + "\" masktype=\"" + sMaskType + "\" type=\"0\"/>";
        }

        [Fact]
        public void MergeRulesKeepsOneDirPerLocationAndIncludeAllWinsInAnyOrder()
        {
            foreach (string sDir in new[] { "A", "B", "C", "D" })
            {
                foreach (string sExt in new[] { "txt", "doc", "tmp", "jpg" })
                {
                    sFile(sDir + "/f." + sExt);
                }
            }
            BackupList oList = new BackupList();
            // Two items for each of the folders A to D. An empty mask selects every file, and C
            // lists its items in the opposite order to B.
            DataXMLHandler oRules = oHandler(oList, sItem("A", "txt") + sItem("A", "doc") + sItem("B", "txt") + sItem("B", "")
                + sItem("C", "") + sItem("C", "txt") + sItem("D", "tmp", "1") + sItem("D", "txt"));
            oRules.vGenerateRulesFromDataXMl();
            // One search dir for each of the four folders.
            Assert.Equal(4, oRules.MergeRules());
            foreach (SearchDir oDir in oRules.GetSearchDirs().Values)
            {
                oDir.nScan();
            }
            List<string> lstFound = new List<string>();
            foreach (PendingViewItem oItem in oList.lstGetItems())
            {
                lstFound.Add(oItem.Path.Substring(sRoot.Length + 1));
            }
            // A keeps only txt and doc. B and C get every file, whichever order the empty mask
            // came in. D gets every file except the tmp one.
            Assert.Equal(new[] { "A/f.doc", "A/f.txt", "B/f.doc", "B/f.jpg", "B/f.tmp", "B/f.txt", "C/f.doc", "C/f.jpg", "C/f.tmp", "C/f.txt",
                "D/f.doc", "D/f.jpg", "D/f.txt" }, lstFound);

            oRules._autoExcludeAndFiltersPaths = null;
            // With the filter list cleared, MergeRules returns -99.
            Assert.Equal(-99, oRules.MergeRules());
        }

        [Fact]
        public void ExtensionGroupsSkipUnknownNamesAndKeepTheFirstOfAType()
        {
            // Here oHandler only sets the data path and writes an empty Data.xml; a new handler is
            // built once Policy.xml has been written.
            DataXMLHandler oRules = oHandler(new BackupList(), "");
            File.WriteAllText(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath, "<Policy><Extensions><Extension Name=\"Office\">DOC;.docx</Extension>"
                + "<Extension Name=\"Nope\">x</Extension><Extension Name=\"office\">pdf</Extension><Extension Name=\"Photo\">jpg</Extension></Extensions></Policy>");
            oRules = new DataXMLHandler(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath, new BackupList());
            oRules.vReadExtenstionsFromDataXML();
            // Office and Photo are kept. "Nope" is not a known group, and "office" repeats Office
            // with different case, so the first one stays.
            Assert.Equal(2, oRules.DicFilesTypesExtensions.Count);
            // Extensions are lowercased and the leading dot is dropped, so "DOC;.docx" becomes doc
            // and docx.
            Assert.Equal(new[] { "doc", "docx" }, oRules.DicFilesTypesExtensions[FilesExtensionsTypes.OfficeFiles].lstExtensions);
            Assert.True(oRules.DicFilesTypesExtensions[FilesExtensionsTypes.Photoes].bGenerateThumbnail);
        }

        [Fact]
        public void StreamRulesComeFromTheSettingsListsElseFromTheRulesFile()
        {
            DataXMLHandler oRules = oHandler(new BackupList(), "");
            // With no archive or force-compress lists in the configuration, the default rules
            // apply, and there is no Misc group.
            oRules.vLoadStreamRules();
            Assert.Contains("mp3", oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Music].lstExtensions);
            Assert.True(oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Photoes].bGenerateThumbnail);
            Assert.Contains("cr2", oRules.DicStreamRulesExtensions[FilesExtensionsTypes.GenerateThumbs].lstExtensions);
            Assert.Contains("cr2", Settings.GetInstance().lstRWAImagesExtensions);
            Assert.False(oRules.DicStreamRulesExtensions.ContainsKey(FilesExtensionsTypes.Misc));

            Settings.GetInstance()._Configurations.NonCompArchives = ".ZIP, rar;;7z";
            Settings.GetInstance()._Configurations.ForceCompressFiles = "iso";
            oRules = new DataXMLHandler(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath, new BackupList());
            oRules.vLoadStreamRules();
            // Commas and semicolons both split the list; entries are lowercased, and spaces, dots
            // and empty entries are dropped.
            Assert.Equal(new[] { "zip", "rar", "7z" }, oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Misc].lstExtensions);
            Assert.False(oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Custom].bIsStreamable);
            // Once the Settings lists are given, Music from the default rules is empty.
            Assert.Empty(oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Music].lstExtensions);
            // The lookup ignores case and a leading dot, so ".Rar" finds the Misc group.
            Assert.Same(oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Misc], FilesExtensions.oSearchForExtensionOnFilesLists(".Rar", oRules.DicStreamRulesExtensions));
            // A reload on the same handler takes the lists anew.
            Settings.GetInstance()._Configurations.NonCompArchives = "tar";
            oRules.vLoadStreamRules();
            Assert.Equal(new[] { "tar" }, oRules.DicStreamRulesExtensions[FilesExtensionsTypes.Misc].lstExtensions);
            // The raw-image list in Settings still holds cr2 after the reload.
            Assert.Contains("cr2", Settings.GetInstance().lstRWAImagesExtensions);
        }

        [Fact]
        public void FiltersFileZeroMeansNoLimitAndMaskTypeZeroIsAnExcludeList()
        {
            DataXMLHandler oRules = oHandler(new BackupList(), "");
            string sTree = Path.Combine(sRoot, "t");
            File.WriteAllText(Settings.GetInstance()._DalvoniaPaths.FiltersPath, "<Filters><Filter Path=\"" + sTree + "\" Mask=\"*.tmp\" MaskType=\"0\" isRegEx=\"0\" Size=\"0\" Date=\"0\"/>"
                + "<Filter Path=\"" + sTree + "/in\" Mask=\"*.txt\" MaskType=\"2\" isRegEx=\"0\" Size=\"3\"/></Filters>");
            oRules.vReadAutoExcludeAndFiltersXMLz();
            List<GlobalRuleObj> lstRules = oRules._autoExcludeAndFiltersPaths;
            // The two filters plus a third rule that covers the data folder itself.
            Assert.Equal(3, lstRules.Count);
            Assert.Equal(MaskType.ExcludeList, lstRules[0].maskType);
            Assert.Equal(0, lstRules[0].SizeRule);
            // Size 0 and Date 0 mean no limit: size 0 and DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, lstRules[0].TimeRule);
            Assert.Equal(MaskType.IncludeList, lstRules[1].maskType);
            Assert.Equal(sData, lstRules[2].Path);

            ScanOptions oOptions = new ScanOptions();
            oOptions.CreateExcludedPathsList();
            oOptions.AddGlobalRules(lstRules);
            Assert.True(oOptions.bIsExcludedFile(new FileInfo(sFile("t/x/a.TMP"))));
            Assert.False(oOptions.bIsExcludedFile(new FileInfo(sFile("t/x/a.txt"))));
            // Against Size 3, the 2-byte file passes and the 4-byte one is excluded.
            Assert.False(oOptions.bIsExcludedFile(new FileInfo(sFile("t/in/b.txt", "12"))));
            Assert.True(oOptions.bIsExcludedFile(new FileInfo(sFile("t/in/c.txt", "1234"))));
            // Mask type 2 allows only *.txt under t/in, so d.doc is excluded.
            Assert.True(oOptions.bIsExcludedFile(new FileInfo(sFile("t/in/d.doc"))));
        }

        [Fact]
        public void EndMarkerGivesAnEmptyPageAndABadMarkerRestartsAtZero()
        {
            // Data.xml selects every file in M; the files themselves are created next.
            oHandler(new BackupList(), sItem("M", ""));
            sFile("M/1.txt");
            sFile("M/2.txt");
            DalvoniaBackupManager oManager = new DalvoniaBackupManager();
            // ulong.MaxValue is the marker that ends the paging.
            string sEnd = InvisibleListPendingFiles.ToBase64(ulong.MaxValue.ToString());
            string sOut = new InvisibleListPendingFiles(oManager).ListFiles("<root><list><query/><marker>" + sEnd + "</marker></list></root>").ItemsXML;
            // After the end marker the page is an empty items array.
            Assert.Contains("<items json:Array=\"true\" />", sOut);
            Assert.Contains("<IsThereMore>False</IsThereMore>", sOut);
            // "%%" is not valid base64, so listing starts from zero; limit 1 returns the first
            // file and marker "1".
            sOut = new InvisibleListPendingFiles(oManager).ListFiles("<root><list><query/><limit>1</limit><marker>%%</marker></list></root>").ItemsXML;
            Assert.Contains("M/1.txt</path>", sOut);
            Assert.Equal("1", sMarker(sOut));
        }
    }
}
