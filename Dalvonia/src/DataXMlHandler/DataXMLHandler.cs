/*
 * Reads backup policy and rule files into in-memory rule sets and turns them into per-directory
 * scan settings. The constructor loads the policy XML once. The category extension map is filled
 * from that policy, and the sharing-violation, stream and thumbnail rules come from the rules XML
 * and configuration. Data XML items become rule items, and the auto-exclude and filter files
 * become global rules. MergeRules then folds the rule items into SearchDir entries keyed by
 * location, all sharing one ScanOptions that carries the global rules. For that reason
 * vGenerateRulesFromDataXMl and vReadAutoExcludeAndFiltersXMLz must run before MergeRules.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Dalvonia.CommonTypes;
using Dalvonia.Versioning;
using DalvoniaDataManager;
using DalvoniaSharedLib;
using Scanner;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// Holds the parsed rule state between calls, so its methods are meant to be called on the same
    /// instance in sequence. It also writes into the shared Settings singleton and into static
    /// members of other classes.
    /// </summary>
    class DataXMLHandler
    {
        /// <summary>
        /// Loaded once in the constructor; only vReadExtenstionsFromDataXML reads it afterwards.
        /// </summary>
        private XmlDocument m_policyXML;
        /// <summary>
        /// Appended to by vGenerateRulesFromDataXMl and vAddCustomFolderRules and read by
        /// MergeRules. Nothing here clears it, so a second call to either filler adds a second copy
        /// of each rule.
        /// </summary>
        private List<RuleItem> m_rules;
        /// <summary>
        /// Keyed by the exact location string with the default comparer, so two spellings of one
        /// folder that differ in case or separators become two entries.
        /// </summary>
        public Dictionary<string, SearchDir> m_searchDirectories;
        /// <summary>
        /// Created empty in the constructor; vAddCustomFolderRules copies every entry into each
        /// custom folder rule it builds.
        /// </summary>
        private List<string> m_globallyExcludedExt;
        /// <summary>
        /// Handed to each SearchDir that MergeRules creates.
        /// </summary>
        private Dalvonia.BackupManager.BackupList m_pBackupList;
        /// <summary>
        /// Settings singleton captured at construction; several methods both read configuration
        /// from it and write extension lists back into it.
        /// </summary>
        private Settings oSettings;

        /// <summary>
        /// Filled by LoadSharingViolationRules with lowercased extensions that keep their leading
        /// dot. The list is never cleared, so repeated loads append duplicates.
        /// </summary>
        public List<string> DicSharingViolationExtensions = new List<string>();
        /// <summary>
        /// Normalized backslash paths from LoadSharingViolationRules; like the extensions, repeated
        /// loads append rather than replace.
        /// </summary>
        public List<string> SharingViolationPaths = new List<string>();
        /// <summary>
        /// One extension set per category from the policy's Extensions element; the first set
        /// loaded for a category is the one kept.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicFilesTypesExtensions;
        /// <summary>
        /// Streaming and thumbnail rules by type; vLoadStreamRules clears and rebuilds it on each
        /// call.
        /// </summary>
        public Dictionary<FilesExtensionsTypes, FilesExtensions> DicStreamRulesExtensions;
        /// <summary>
        /// Stays null until ReadOCRFilters finds OCR enabled.
        /// </summary>
        public List<string> _OcrList;
        /// <summary>
        /// Cleared and refilled by vReadAutoExcludeAndFiltersXMLz, then passed as global rules to
        /// the ScanOptions built in MergeRules.
        /// </summary>
        public List<GlobalRuleObj> _autoExcludeAndFiltersPaths = new List<GlobalRuleObj>();

        /// <summary>
        /// XmlDocument.Load throws here for a missing or malformed policy file, leaving no usable
        /// instance.
        /// </summary>
        public DataXMLHandler(string sPolicyXMLPath, Dalvonia.BackupManager.BackupList bl)
        {
            m_policyXML = new XmlDocument();
            m_policyXML.Load(sPolicyXMLPath);
            m_rules = new List<RuleItem>();
            m_searchDirectories = new Dictionary<string, SearchDir>();
            m_globallyExcludedExt = new List<string>();
            m_pBackupList = bl;
            DicFilesTypesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            DicStreamRulesExtensions = new Dictionary<FilesExtensionsTypes, FilesExtensions>();
            oSettings = Settings.GetInstance();
        }

        /// <summary>
        /// Takes only the first Extensions element found anywhere in the policy document. Each
        /// child's Name attribute picks a category, and its text is a semicolon list of extensions
        /// added as written. Unlike the stream rules, these are not trimmed or lowercased.
        /// </summary>
        public void vReadExtenstionsFromDataXML()
        {
            XmlNodeList OfficeFilesList = m_policyXML.GetElementsByTagName("Extensions");

            // With no Extensions element, the method returns without touching the dictionary.
            if (OfficeFilesList.Count > 0)
            {
                FilesExtensions fe;
                foreach (XmlNode extension in OfficeFilesList[0].ChildNodes)
                {
                    fe = new FilesExtensions();
                    // Lowercasing lets "Office" and "OFFICE" match the same case. A child without
                    // a Name attribute makes the indexer return null and throws out of the method,
                    // since nothing here catches it.
                    string sExtension = extension.Attributes["Name"].Value.ToLower();
                    switch (sExtension)
                    {
                        case "office":
                            fe.enumExtensiontype = FilesExtensionsTypes.OfficeFiles;
                            // Empty entries are dropped, so "doc;docx;;xls" yields three
                            // extensions.
                            string[] arrOffice = extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < arrOffice.Length; i++)
                            {
                                string exten = arrOffice[i];
                                fe.vAddExtension(exten);
                            }
                            break;

                        case "financial":
                            fe.enumExtensiontype = FilesExtensionsTypes.FinancialFiles;
                            string[] arrFinancial = extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < arrFinancial.Length; i++)
                            {
                                string exten = arrFinancial[i];
                                fe.vAddExtension(exten);
                            }
                            break;
                        
                        case "photo":
                            fe.enumExtensiontype = FilesExtensionsTypes.Photoes;
                            // Photo is the only category in this method that asks for thumbnails.
                            fe.bGenerateThumbnail = true;
                            string[] arrPhotos = extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < arrPhotos.Length; i++)
                            {
                                string exten = arrPhotos[i];
                                fe.vAddExtension(exten);
                            }
                            break;

                        case "music":
                            fe.enumExtensiontype = FilesExtensionsTypes.Music;
                            string[] arrMusic = extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < arrMusic.Length; i++)
                            {
                                string exten = arrMusic[i];
                                fe.vAddExtension(exten);
                            }
                            break;

                        case "video":
                            fe.enumExtensiontype = FilesExtensionsTypes.Videos;
                            string[] arrVideos = extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < arrVideos.Length; i++)
                            {
                                string exten = arrVideos[i];
                                fe.vAddExtension(exten);
                            }
                            break;

                        case "misc":
                            fe.enumExtensiontype = FilesExtensionsTypes.Misc;
                            string[] arrMisc = extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < arrMisc.Length; i++)
                            {
                                string exten = arrMisc[i];
                                fe.vAddExtension(exten);
                            }
                            break;

                        case "custom":
                            fe.enumExtensiontype = FilesExtensionsTypes.Custom;
                            string[] arrCustom = extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < arrCustom.Length; i++)
                            {
                                string exten = arrCustom[i];
                                fe.vAddExtension(exten);
                            }
                            break;

                        default:
                            fe.enumExtensiontype = FilesExtensionsTypes.NotSet;
                            // Unknown names are logged as a warning and the entry is skipped by
                            // the NotSet check below.
                            CoreStaticMembers.ologger.LogToFile("Invalid Name specified: " + extension.Attributes["Name"].Value, GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Warning);
                            break;
                    }
                    if (fe.enumExtensiontype != FilesExtensionsTypes.NotSet)
                    {
                        try
                        {
                            // Dictionary.Add throws on a category that is already present, and the
                            // empty catch swallows it. A duplicate element, or a second call,
                            // therefore leaves the first-loaded set in place.
                            DicFilesTypesExtensions.Add(fe.enumExtensiontype, fe);
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Load Sharing Violation Rules.
        /// </summary>
        public void LoadSharingViolationRules()
        {
            // Reloads the rules XML from the configured path on each call; a load failure
            // propagates to the caller.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
            // If the SharingViolation node is absent, the method returns and both lists stay
            // unchanged.
            XmlNode xnRules = xmlDoc.SelectSingleNode("Rulesxml/Root/SharingViolation");
            if (xnRules == null)
                return;
            string _extensions = "";
            List<string> _Paths = new List<string>();
            foreach (XmlNode xnNode in xnRules.ChildNodes)
            {
                // Children with empty text are ignored, so an empty Ext cannot wipe out an earlier
                // one.
                if (string.IsNullOrEmpty(xnNode.InnerText))
                    continue;
                // Every Path child is collected, but each Ext child overwrites the previous one,
                // so only the last non-empty Ext counts.
                if (xnNode.Name.CompareTo("Path") == 0)
                    _Paths.Add(xnNode.InnerText);
                else if (xnNode.Name.CompareTo("Ext") == 0)
                    _extensions = xnNode.InnerText;
            }
            foreach (string _path in _Paths)
            {
                // GetFilteredPath can expand one configured path into several results, or into
                // none.
                foreach (string filtered in DataXMLGenerator.GetFilteredPath(_path))
                {
                    // Converts to single backslashes in three passes. For example, "D:/a//b"
                    // becomes "D:/a/b" and then "D:\a\b", while a doubled backslash is collapsed
                    // by the last pass.
                    string _tmp = filtered.Replace("//", "/");
                    _tmp = _tmp.Replace("/", "\\");
                    _tmp = _tmp.Replace("\\\\", "\\");
                    if (!string.IsNullOrEmpty(_tmp)) SharingViolationPaths.Add(_tmp);
                }
            }
            if (!string.IsNullOrEmpty(_extensions))
            {
                // Worked example: "*.PST; *.Ost" loses its asterisks, is lowercased and loses its
                // spaces to give ".pst;.ost", and is then split into ".pst" and ".ost".
                _extensions = _extensions.Replace("*", "").ToLower();
                _extensions = _extensions.Replace(" ", "").ToLower();
                string[] extensionsArray = _extensions.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                DicSharingViolationExtensions.AddRange(extensionsArray);
            }
        } // END LoadSharingViolationRules

        #region Smart Streaming
        /// <summary>
        /// Splits on comma or semicolon, then trims, lowercases and strips leading dots, so " .ZIP,
        /// rar;;" yields "zip" and "rar". Add throws if the type is already present, and that
        /// exception ends vLoadStreamRules through its catch. This is why that method clears the
        /// dictionary first, and why each call there uses a different type.
        /// </summary>
        private void AddSmartStreamRules(string ruleSet, FilesExtensionsTypes type, bool streamable = true)
        {
            string[] extensions = ruleSet.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            FilesExtensions fe = new FilesExtensions();
            fe.bIsStreamable = streamable;
            fe.enumExtensiontype = type;
            fe.bGenerateThumbnail = false;
            // Compression is skipped for every set built here, whatever the streamable argument
            // is.
            fe.bSkipCompression = true;
            foreach (string ext in extensions)
            {
                string extension = ext.Trim().ToLower().TrimStart(new char[] { '.' });
                if (!string.IsNullOrEmpty(extension))
                    fe.vAddExtension(extension);
            }
            DicStreamRulesExtensions.Add(type, fe);
        }

        /// <summary>
        /// Accepts ".JPG" or "jpg" alike and compares it against the lowercased, dotless
        /// GenerateThumbs set from LoadThumbsRules. It always answers false in Intelli mode or when
        /// that set was never stored.
        /// </summary>
        public bool isGenerateThumbExtension(string extension)
        {
            if (Settings.GetInstance().IsIntelli())
                return false;
            // A null argument throws here, because this line sits outside the try.
            string e = extension.TrimStart(new char[] { '.' }).ToLower();
            if (string.IsNullOrEmpty(e))
                return false;

            try
            {
                // The indexer throws KeyNotFoundException when LoadThumbsRules stored no
                // GenerateThumbs set; the catch below turns that into false.
                FilesExtensions fe = DicStreamRulesExtensions[FilesExtensionsTypes.GenerateThumbs];
                if (fe == null || fe.lstExtensions.Count == 0)
                    return false;
                return fe.lstExtensions.Contains(e);
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Builds the GenerateThumbs set from the Images and RawImages nodes. RAW extensions go
        /// both into that set and into a separate RAWImage set. Indexer assignment replaces any
        /// entry stored earlier, so a RAWImage set from the XML switch is overwritten here. An
        /// empty result keeps the earlier entry.
        /// </summary>
        private void LoadThumbsRules()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
            XmlNode xthumbs = xmlDoc.SelectSingleNode("Rulesxml/Root/StreamRules/Images");
            XmlNode xRaw = xmlDoc.SelectSingleNode("Rulesxml/Root/StreamRules/RawImages");
            FilesExtensions thumbs = new FilesExtensions();
            thumbs.bForceCompress = false;
            thumbs.bGenerateThumbnail = true;
            thumbs.bIsStreamable = true;
            thumbs.enumExtensiontype = FilesExtensionsTypes.GenerateThumbs;
            if (xthumbs != null && !string.IsNullOrEmpty(xthumbs.InnerText))
            {
                string[] thumbssExts = xthumbs.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string e in thumbssExts)
                {
                    // Strips dots and lowercases but does not trim spaces, so ".JPG" becomes "jpg"
                    // while " jpg" keeps its space.
                    thumbs.vAddExtension(e.TrimStart(new char[] { '.' }).ToLower());
                }
            }

            if (xRaw != null && !string.IsNullOrEmpty(xRaw.InnerText))
            {
                FilesExtensions rawThumbs = new FilesExtensions();
                rawThumbs.bForceCompress = false;
                rawThumbs.bGenerateThumbnail = true;
                rawThumbs.bIsStreamable = true;
                rawThumbs.enumExtensiontype = FilesExtensionsTypes.RAWImage;
                
                string[] rawExts = xRaw.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string e in rawExts)
                {
                    thumbs.vAddExtension(e.TrimStart(new char[] { '.' }).ToLower());
                    rawThumbs.vAddExtension(e.TrimStart(new char[] { '.' }).ToLower());
                    // The settings list gets the extension exactly as written, for example ".CR2",
                    // not the normalized "cr2" stored in the sets.
                    this.oSettings.lstRWAImagesExtensions.Add(e);
                }
                // An empty set is never stored.
                if (rawThumbs.lstExtensions.Count > 0)
                    DicStreamRulesExtensions[rawThumbs.enumExtensiontype] = rawThumbs;
            }
            // Stored when either Images or RawImages contributed at least one extension.
            if (thumbs.lstExtensions.Count > 0)
                DicStreamRulesExtensions[thumbs.enumExtensiontype] = thumbs;
        }


        public void vLoadStreamRules()
        {
            // Reset on every load so RAW extensions and rules from a previous load do not pile up
            // or make the Adds below throw. Both branches below fill them again.
            oSettings.lstRWAImagesExtensions = new List<string>();
            DicStreamRulesExtensions.Clear();
            try
            {
                // If configured non-compression extensions load, the rules come from configuration
                // strings. Otherwise they come from the StreamRules children of the rules XML.
                // Both paths finish with LoadThumbsRules. Any exception is swallowed by the outer
                // catch, leaving whatever was added so far.
                if (oSettings.LoadNonCompressionExtensions())
                {
                    // Add Stream Rule of Zarchives
                    AddSmartStreamRules(this.oSettings._Configurations.NonCompArchives, FilesExtensionsTypes.Misc);

                    // Add Stream Rule of Zaudio
                    AddSmartStreamRules(this.oSettings._Configurations.NonCompAudio, FilesExtensionsTypes.Music);

                    // Add Stream Rule of Zdocuments
                    AddSmartStreamRules(this.oSettings._Configurations.NonCompDocuments, FilesExtensionsTypes.OfficeFiles);

                    // Add Stream Rule of Zimages
                    AddSmartStreamRules(this.oSettings._Configurations.NonCompImages, FilesExtensionsTypes.Photoes);

                    // Add Stream Rule of Zvideo
                    AddSmartStreamRules(this.oSettings._Configurations.NonCompVideo, FilesExtensionsTypes.Videos);

                    // Add Stream Rule of ForcedCompressExtensions
                    AddSmartStreamRules(this.oSettings._Configurations.ForceCompressFiles, FilesExtensionsTypes.Custom, false);

                    // Load thumbs rules
                    LoadThumbsRules();
                }
                else // Load Stream Rules from XML
                {
                    // Reloaded on each call. A missing StreamRules node leaves xnRules null, and
                    // the resulting exception is swallowed below, so LoadThumbsRules is never
                    // reached in that case.
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(oSettings._DalvoniaPaths.RulesXMLPath);
                    XmlNode xnRules = xmlDoc.SelectSingleNode("Rulesxml/Root/StreamRules");
                    foreach (XmlNode Extension in xnRules.ChildNodes)
                    {
                        FilesExtensions fe = new FilesExtensions();
                        fe.bIsStreamable = true;
                        fe.bForceCompress = false;
                        // The element name itself, compared in lowercase, picks the type.
                        string sExtension = Extension.Name.ToLower();
                        switch (sExtension)
                        {
                            case "images":
                                fe.enumExtensiontype = FilesExtensionsTypes.Photoes;
                                // Image thumbnails are turned off when the online settings mark
                                // the archive as intelligent.
                                fe.bGenerateThumbnail = !this.oSettings._OnlineSettings.IsIntelligentArchive;
                                string[] arrImages = Extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < arrImages.Length; i++)
                                {
                                    string exten = arrImages[i];
                                    fe.vAddExtension(exten.TrimStart(new char[] { '.' }).ToLower());
                                }
                                break;

                            case "music":
                                fe.enumExtensiontype = FilesExtensionsTypes.Music;

                                string[] arrMusic = Extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < arrMusic.Length; i++)
                                {
                                    string exten = arrMusic[i];
                                    fe.vAddExtension(exten.TrimStart(new char[] { '.' }).ToLower());
                                }
                                break;
                            case "videos":
                                fe.enumExtensiontype = FilesExtensionsTypes.Videos;

                                string[] arrVideos = Extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < arrVideos.Length; i++)
                                {
                                    string exten = arrVideos[i];
                                    fe.vAddExtension(exten.TrimStart(new char[] { '.' }).ToLower());
                                }
                                break;
                            case "rawimages":
                                fe.enumExtensiontype = FilesExtensionsTypes.RAWImage;
                                fe.bGenerateThumbnail = true;
                                string[] arrRawExtensions = Extension.InnerText.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                for (int i = 0; i < arrRawExtensions.Length; i++)
                                {
                                    string exten = arrRawExtensions[i];
                                    fe.vAddExtension(exten.TrimStart(new char[] { '.' }).ToLower());

                                    // Appended as written, untrimmed and in its original case, the
                                    // same way as in LoadThumbsRules.
                                    this.oSettings.lstRWAImagesExtensions.Add(exten);
                                }
                                break;
                            default:
                                // An unknown element is still stored below under NotSet, with no
                                // extensions, when no NotSet entry exists yet.
                                fe.enumExtensiontype = FilesExtensionsTypes.NotSet;
                                break;
                        }

                        // For a repeated element, the first set is kept, except for images, where
                        // the last one wins. For example, with two Images elements the second
                        // replaces the first.
                        if (!DicStreamRulesExtensions.ContainsKey(fe.enumExtensiontype))
                            DicStreamRulesExtensions.Add(fe.enumExtensiontype, fe);
                        else if (fe.enumExtensiontype == FilesExtensionsTypes.Photoes)
                            DicStreamRulesExtensions[fe.enumExtensiontype] = fe; // regarding generating thumbnails flag needs to overrite stored fe
                    }
                    // load and add thumbs rules
                    LoadThumbsRules();

                } // END else
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Collects a per-extension backup interval from every Rule element in the given file,
        /// skipping elements without an ext attribute and ".pst" in any case. For example, freq="2"
        /// with ft="hours" gives 2 Hours, while ft="Hours" gives 2 Minutes because the comparison
        /// is exact. A missing or non-numeric freq, or a missing ft, throws out of the method.
        /// </summary>
        public void vFillSpecialRulesExtensions(string sRulesXMLFilePath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(sRulesXMLFilePath);
            XmlNodeList xnlExtensions = xmlDoc.GetElementsByTagName("Rule");
            foreach (XmlNode xn in xnlExtensions)
            {
                if (xn.Attributes == null || xn.Attributes["ext"] == null || xn.Attributes["ext"].Value.ToLower() == ".pst")
                    continue;
                BackupInterval interval = new BackupInterval();
                interval.nInterval = System.Convert.ToInt32(xn.Attributes["freq"].Value);
                if (xn.Attributes["ft"].Value == "hours")
                    interval.enumIntervalDesc = IntervalDescription.Hours;
                else interval.enumIntervalDesc = IntervalDescription.Minutes;
                try
                {
                    // The key is the ext value as written, without lowercasing. A duplicate key
                    // throws inside Add and is swallowed, so the first interval is kept.
                    Dalvonia.CommonTypes.CoreStaticMembers.oVersioningManager.DicSpecialRulesExetinsions.Add(xn.Attributes["ext"].Value, interval);
                }
                catch (Exception)
                {
                }
            }            
        }       

        /// <summary>
        /// Regenerates the data XML only on Windows version 6.1 and later. For example, 6.0 returns
        /// early, while 6.1 and 10.0 call the generator.
        /// </summary>
        public void ReparseDataXML()
        {
            //refreshing data on Windows 7 and above
            if (System.Environment.OSVersion.Version.Major < 6 ||
                (System.Environment.OSVersion.Version.Major == 6 && System.Environment.OSVersion.Version.Minor < 1))
            {
                // below Windows 7 no full scan is needed!
                return;
            }
            Policy.vGenerateDataXML(false);
        }

        /// <summary>
        /// Turns each Item element of the data XML into a single-directory rule and a matching
        /// ZDataObj. A bad item is logged and skipped, while a load failure is logged and ends the
        /// method. zDataobjs is replaced on each call, but m_rules is appended to.
        /// </summary>
        public void vGenerateRulesFromDataXMl()
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(oSettings._DalvoniaPaths.DataXMLPath);
                XmlNodeList xListPolicy = xmlDoc.GetElementsByTagName("Item");
                RuleItem ri = null;

                // Sets a static profile data source as a side effect, before any item is read.
                Profile.s_DataSource = new XmlProfileDataSource(CoreStaticMembers.oSettings.PolicyXMLFilePath, CoreStaticMembers.oSettings.SmartSelectionsFilePath);
                zDataobjs = new List<ZDataObj>();
                foreach (XmlNode node in xListPolicy)
                {
                    try
                    {
                        ZDataObj zObj = new ZDataObj();
                        List<ZDataObj.ZPath> paths = new List<ZDataObj.ZPath>();

                        bool excluded = false;
                        // Only the exact value "1" excludes; a missing attribute or any other
                        // value includes.
                        if (node.Attributes["exclude"] == null)
                        {
                            excluded = false;
                        }
                        else
                        {
                            excluded = (node.Attributes["exclude"].Value == "1");
                        }

                        // A missing path attribute throws, and the inner catch logs it and skips
                        // this item.
                        string path = node.Attributes["path"].Value;

                        // Volume-style paths are swapped for the path VolumesPopulator returns,
                        // and the swap is logged.
                        if (VolumesPopulator.Instance().IsVolumePath(path))
                        {
                            string _tmpPath = VolumesPopulator.Instance().GetPath(path);
                            CoreStaticMembers.ologger.LogToFile(
                                  string.Format("Path converted from: \"{0}\" to \"{1}\"", path, _tmpPath));
                            path = _tmpPath;
                        }

                        ri = new SignleDirRuleItem(path, excluded);
                        int mtype = 0;
                        // Without masktype, the rule gets no extension lists. A masktype of 1 or 2
                        // turns the mask into excluded extensions, so "*.tmp;*.bak" gives two
                        // exclusions. Any other value turns the mask into included extensions. A
                        // masktype given without a mask attribute throws, and the item is skipped.
                        if (node.Attributes["masktype"] != null)
                        {
                            mtype = System.Convert.ToInt32(node.Attributes["masktype"].Value);
                            if (mtype == 1 || mtype == 2)
                            {
                                foreach (string extP in node.Attributes["mask"].Value.Split(
                                         new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    ri.AddExcludedExtension(extP);
                                }
                            }
                            else 
                            {
                                string masks = node.Attributes["mask"].Value; 
                                // An empty mask means include all extensions; MergeRules later
                                // clears included lists for such locations.
                                if (masks==string.Empty)
                                {
                                    ri.bIncludeAllExtensions = true;
                                }
                                foreach (string extP in masks.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    ri.AddIncludeExtension(extP);
                                }
                            }
                        }
                        // Defaults to 0 when the type attribute is absent; the number is cast to
                        // PathType without range checking.
                        int itype = 0;
                        if (node.Attributes["type"] != null)
                            itype = System.Convert.ToInt32(node.Attributes["type"].Value);

                        // The ocrb attribute only needs to exist; its value is never read.
                        ri.bIsBackupAndOCR = (node.Attributes["ocrb"] != null);

                        ZDataObj.ZPath zp = new ZDataObj.ZPath();
                        zp.stPath = path;
                        zp.type = (ZDataObj.ZPath.PathType)itype;
                        // Subfolders are always included for data XML items.
                        zp.bIncludeSub = true;
                        paths.Add(zp);
                        zObj.DataPaths = paths;
                        zDataobjs.Add(zObj);
                        // Both lists are appended only after the whole item parsed, so a failing
                        // item leaves no partial entry.
                        m_rules.Add(ri);
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception on one of the DataXML Tags ::: " + ex.Message, GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Error);
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- vGenerateRulesFromDataXMl Exception ::: " + ex.Message, GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Error);
            }
        }

        /// <summary>
        /// Copies the OCR extensions into a new list only when IntelligentAndOCR is true; otherwise
        /// _OcrList keeps its earlier value, which may be null.
        /// </summary>
        public void ReadOCRFilters()
        {
            if (oSettings._OnlineSettings.IntelligentAndOCR())
            {
                _OcrList = new List<string>(oSettings._OnlineSettings.OCRExtensions);
            }
        }

        /// <summary>
        /// Rebuilds the global rule list from three files and two configuration folders, in the
        /// order shown. Missing files are skipped. A required attribute such as path or type that
        /// is missing or non-numeric throws out of the method and leaves the list partly filled.
        /// </summary>
        public void vReadAutoExcludeAndFiltersXMLz()
        {
            _autoExcludeAndFiltersPaths.Clear();
            // The first auto-exclude file is read only when auto-exclude is enabled, while the
            // second file below is read whenever it exists.
            if (oSettings._Configurations.EnableAutoExclude &&
                 System.IO.File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPath);

                foreach (XmlNode node in xmlDoc.SelectNodes("Data/Item"))
                {
                    GlobalRuleObj AERule = new GlobalRuleObj();

                    string path = node.Attributes["path"].Value;
                    if (string.IsNullOrEmpty(path))
                        continue;

                    if (VolumesPopulator.Instance().IsVolumePath(path))
                    {
                        string _tmpPath = VolumesPopulator.Instance().GetPath(path);
                        CoreStaticMembers.ologger.LogToFile(string.Format("Path converted from: \"{0}\" to \"{1}\"", path, _tmpPath));
                        path = _tmpPath;
                    }
                    AERule.Path = path;
                    // "1" turns subfolders on; a missing attribute turns them off.
                    if (node.Attributes["includeSub"] != null)
                        AERule.IncludeSubDir = Convert.ToInt32(node.Attributes["includeSub"].Value) == 1;
                    else
                        AERule.IncludeSubDir = false;
                    // 0 means Include and any other integer means Exclude.
                    AERule.RuleType = (Convert.ToInt32(node.Attributes["type"].Value) == 0 ? Scanner.ExcludeRule.Include : Scanner.ExcludeRule.Exclude);

                    try
                    {
                        // Mask errors are swallowed, so the rule is still added without a mask.
                        // The second argument is false here, where the filters loop passes its
                        // isRegEx value.
                        if (node.Attributes["mask"] != null && !string.IsNullOrEmpty(node.Attributes["mask"].Value))
                            AERule.UpdateMask(node.Attributes["mask"].Value, false);
                    }
                    catch { }

                    _autoExcludeAndFiltersPaths.Add(AERule);
                }
            }

            if (System.IO.File.Exists(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(oSettings._DalvoniaPaths.AutoExcludeXMLPathEx);

                foreach (XmlNode node in xmlDoc.SelectNodes("Data/Item"))
                {
                    GlobalRuleObj AERule = new GlobalRuleObj();

                    // Unlike the first file, paths from this file are not passed through
                    // VolumesPopulator.
                    string path = node.Attributes["path"].Value;
                    if (string.IsNullOrEmpty(path))
                        continue;

                    AERule.Path = path;
                    if (node.Attributes["includeSub"] != null)
                        AERule.IncludeSubDir = Convert.ToInt32(node.Attributes["includeSub"].Value) == 1;
                    else
                        AERule.IncludeSubDir = false;
                    AERule.RuleType = (Convert.ToInt32(node.Attributes["type"].Value) == 0 ? Scanner.ExcludeRule.Include : Scanner.ExcludeRule.Exclude);

                    try
                    {
                        if (node.Attributes["mask"] != null && !string.IsNullOrEmpty(node.Attributes["mask"].Value))
                            AERule.UpdateMask(node.Attributes["mask"].Value, false);
                    }
                    catch { }

                    _autoExcludeAndFiltersPaths.Add(AERule);
                }
            }

            // This file uses capitalized attribute names, and every filter becomes an Exclude rule
            // that includes subfolders.
            if (System.IO.File.Exists(oSettings._DalvoniaPaths.FiltersPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.Load(oSettings._DalvoniaPaths.FiltersPath);

                foreach (XmlNode node in xmlDoc.SelectNodes("Filters/Filter"))
                {
                    GlobalRuleObj AERule = new GlobalRuleObj();
                    string _Mask = string.Empty, _MaskType = string.Empty, _Size = string.Empty;
                    bool _isRegEx = false;
                    DateTime _Time = DateTime.MinValue;


                    // Read outside the try, so a missing Path attribute throws out of the method.
                    string path = node.Attributes["Path"].Value;
                    // A parse failure stops reading the remaining attributes, but the values
                    // already read are kept.
                    try
                    {
                        if (node.Attributes["Mask"] != null)
                            _Mask = node.Attributes["Mask"].Value;

                        if (node.Attributes["MaskType"] != null)
                            _MaskType = node.Attributes["MaskType"].Value;

                        // Any value other than "0" counts as a regular expression.
                        if (node.Attributes["isRegEx"] != null)
                            _isRegEx = (node.Attributes["isRegEx"].Value != "0");

                        // "0" means no size limit and leaves _Size empty.
                        if (node.Attributes["Size"] != null && node.Attributes["Size"].Value != "0")
                            _Size = node.Attributes["Size"].Value;

                        // The value is a Windows file time, in 100-nanosecond ticks from 1601 UTC,
                        // converted to local time; "0" means no date rule.
                        if (node.Attributes["Date"] != null && node.Attributes["Date"].Value != "0")
                            _Time = DateTime.FromFileTime(long.Parse(node.Attributes["Date"].Value));
                    }
                    catch { }

                    if (string.IsNullOrEmpty(path))
                        continue;
                    else
                    {
                        if (VolumesPopulator.Instance().IsVolumePath(path))
                        {
                            string _tmpPath = VolumesPopulator.Instance().GetPath(path);
                            CoreStaticMembers.ologger.LogToFile(
                                 string.Format("Path converted from: \"{0}\" to \"{1}\"", path, _tmpPath));
                            path = _tmpPath;
                        }

                        AERule.Path = path;

                        AERule.IncludeSubDir = true;
                        AERule.RuleType = Scanner.ExcludeRule.Exclude;

                        if (!string.IsNullOrEmpty(_Mask))
                            AERule.UpdateMask(_Mask, _isRegEx);
                        // "0" selects ExcludeList; any other non-empty value selects IncludeList.
                        if (!string.IsNullOrEmpty(_MaskType))
                            AERule.maskType = (_MaskType == "0" ? Scanner.MaskType.ExcludeList : Scanner.MaskType.IncludeList);

                        // The size is stored as given, with no unit conversion; a non-numeric
                        // value throws here, outside the try.
                        if (!string.IsNullOrEmpty(_Size))
                            AERule.SizeRule = long.Parse(_Size);

                        if (_Time > DateTime.MinValue)
                            AERule.TimeRule = _Time;

                        _autoExcludeAndFiltersPaths.Add(AERule);
                    }
                }
            }

            //Hybrid Backup Folder to Exclude
            if (oSettings._Configurations.EnbaleHybridBackup && !string.IsNullOrEmpty(oSettings._Configurations.HybridBackupFolder))
            {
                // Excludes the hybrid backup folder and everything under it when hybrid backup is
                // enabled.
                GlobalRuleObj AERule = new GlobalRuleObj();

                string path = oSettings._Configurations.HybridBackupFolder;
                AERule.Path = path;
                AERule.IncludeSubDir = true;
                AERule.RuleType = Scanner.ExcludeRule.Exclude;

                _autoExcludeAndFiltersPaths.Add(AERule);
            }
            //Parent folder of the cache folder to Exclude
            if (!string.IsNullOrEmpty(oSettings._Configurations.CacheFolder))
            {
                // The parent of the cache folder is excluded with its subfolders.
                GlobalRuleObj AERule = new GlobalRuleObj();

                string path = oSettings._Configurations.CacheFolder;
                // Drops the last path part so the cache folder's parent is excluded. For example
                // "/x/cache" gives "/x".
                path = path.Remove(path.LastIndexOf(System.IO.Path.DirectorySeparatorChar));
                AERule.Path = path;
                AERule.IncludeSubDir = true;
                AERule.RuleType = Scanner.ExcludeRule.Exclude;

                _autoExcludeAndFiltersPaths.Add(AERule);
            }
        }

        /// <summary>
        /// Converts a size to bytes using powers of 1024, so 5 with "MB" gives 5242880. The unit
        /// match is case-sensitive, so "kb" and any unknown unit return the size unchanged.
        /// </summary>
        private long GetSizeinBytes(long size, string sizeType)
        {
            switch (sizeType)
            {

                case "Byte":
                    return size;
                case "KB":
                    return (size * 1024);
                case "MB":
                    return (size * 1024 * 1024);
                case "GB":
                    return (size * 1024 * 1024 * 1024);
                default:
                    return size;
            }
        }

        /// <summary>
        /// Adds a rule for each child whose text names an existing folder or file, silently
        /// skipping the rest. Each rule also gets every globally excluded extension.
        /// </summary>
        private void vAddCustomFolderRules(XmlNode xNodeCustomFolder, bool bExcludeRule)
        {
            RuleItem ri = null;
            foreach (XmlNode node in xNodeCustomFolder.ChildNodes)
            {
                if (Directory.Exists(node.InnerText) || File.Exists(node.InnerText))
                {
                    ri = new SignleDirRuleItem(node.InnerText, bExcludeRule);
                    foreach (String extension in m_globallyExcludedExt)
                    {
                        ri.AddExcludedExtension(extension);
                    }
                    m_rules.Add(ri);
                }
            }
        }

        /// <summary>
        /// Returns the same dictionary instance that MergeRules fills, so callers see later merges.
        /// </summary>
        public Dictionary<string, SearchDir> GetSearchDirs()
        {
            return m_searchDirectories;
        }

        private bool IncludeDir(string path) { return true; }

        private bool IncludeExt(string starDotExt) { return true; }

        private bool ExcludeDir(string path) { return true; }

        private bool ExludeExt(string starDotExt) { return true; }

        private bool IsIncluded(string path) { return true; }

        private bool IsExluded(string path) { return true; }

        /// <summary>
        /// Merges every rule item into the SearchDir for each of its locations and returns the
        /// number of directories. One new ScanOptions, holding the global rules, is assigned to
        /// every directory touched in this call. Any exception is logged and gives -99.
        /// </summary>
        public int MergeRules()
        {
            try
            {
                ScanOptions so = new ScanOptions();
                so.CreateExcludedPathsList();
                so.AddGlobalRules(_autoExcludeAndFiltersPaths);
                // Read from the singleton on each merge, so a settings change takes effect on the
                // next call.
                so.m_bAllowNonLocalDrives = Settings.GetInstance()._OnlineSettings.AllowNonLocalDrivesBackup;

                List<string> InclAllExtLst = new List<string>(); // to collect locations included all extension

                foreach (RuleItem ritem in m_rules)
                {
                    List<string> locs = new List<string>(5);

                    // A rule item can report several locations, and each one is merged separately.
                    ritem.QueryLocations(ref locs);

                    foreach (string loc in locs)
                    {
                        List<string> eCol = new List<string>(10);
                        List<string> iCol = new List<string>(10);
                        ritem.QueryExcludedExtensions(ref eCol);
                        ritem.QueryIncludedExtensions(ref iCol);

                        // All Extensions Include flag check
                        if (ritem.bIncludeAllExtensions)
                        {
                            InclAllExtLst.Add(loc);
                        }

                        SearchDir sdr = null;
                        // For a known location, excluded extensions are added. An existing
                        // included list grows with the new entries, or is dropped when this rule
                        // includes everything. A location with no included list stays unrestricted
                        // even if this rule brings one. The OCR flag takes the latest rule's
                        // value.
                        if (m_searchDirectories.TryGetValue(loc, out sdr))
                        {
                            sdr.AddExcludedExtensions(ref eCol);
                            if (sdr.HasIncludedExtensions())
                            {
                                if (iCol.Count > 0)
                                {
                                    sdr.AddIncludedExtensions(ref iCol);
                                }
                                else
                                {
                                    sdr.RemoveIncludedExtensions();
                                }
                            }
                            sdr.isBackupAndOCR = ritem.bIsBackupAndOCR;
                        }
                        else
                        {
                            // A new location takes this rule's lists and OCR flag as they are.
                            sdr = new SearchDir(loc, m_pBackupList);
                            sdr.AddExcludedExtensions(ref eCol);
                            sdr.AddIncludedExtensions(ref iCol);
                            sdr.isBackupAndOCR = ritem.bIsBackupAndOCR;
                            sdr.oScanOption = so;
                            m_searchDirectories.Add(loc, sdr);
                        }
                        // Also reassigns the options of directories left from an earlier merge, so
                        // all touched entries share this call's ScanOptions.
                        sdr.oScanOption = so;
                    }
                }

                // This loop is being executed one time at the end of the rules population.
                // in this loop we will remove the included extensions for directories which at least on of theirs RuleItem is included all extension option selected	
                foreach (string loc in InclAllExtLst)
                {
                    // Done after all rules are merged, so an include-all rule wins over included
                    // lists from any rule, in either order.
                    m_searchDirectories[loc].RemoveIncludedExtensions();
                }

                return m_searchDirectories.Count;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("DataXMLHandler --- MergeRules Exception ::: " + ex.Message, GenieLog.LogActionStatus.Fail, GenieLog.LogActionType.Error);
                // -99 signals failure, and the dictionary may already hold part of the merge.
                return -99;
            }
        }

        #region NODE ID from DataXML
        /// <summary>
        /// Public static fields that are not readonly, so any code can reassign these library node
        /// identifiers.
        /// </summary>
        public static string LibDocID = "LIBRARYID_DOCUMENTS";
        public static string LibMusicID = "LIBRARYID_MUSIC";
        public static string LibPicturesID = "LIBRARYID_PICTURES";
        public static string LibRecordedTVID = "LIBRARYID_RECTV";
        public static string LibSavedPicsID = "LIBRARYID_SAVEDPICS";
        public static string LibVideosID = "LIBRARYID_VIDEOS";
        #endregion

        /// <summary>
        /// Static, so the count is shared by every instance rather than kept per handler.
        /// </summary>
        public static int nPopulatedCount = 0;
        /// <summary>
        /// Replaced by vGenerateRulesFromDataXMl, with one ZDataObj per parsed item, each holding a
        /// single path.
        /// </summary>
        private List<ZDataObj> zDataobjs;
    }
}
