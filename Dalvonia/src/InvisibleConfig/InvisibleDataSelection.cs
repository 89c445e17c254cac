/*
 * Keeps the client's backup data selection in step with a selection XML it is handed:
 * ApplySelections compares the new XML against the copy saved on disk and rewrites everything only
 * when they differ. Parsing turns the XML into smart-selection flags and explicit paths, and each
 * of these is split into an instant list and a cold list. Saving runs in a fixed order: drop cold
 * paths that repeat an instant path, expand flags and paths into rule items and write the data
 * XML, save the raw selection XML, then push the selection into the client policy. The selection
 * file written in one call is what the next call compares against.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using DalvoniaDataManager;
using DalvoniaSharedLib;

namespace Dalvonia.InvisibleConfig
{
    public class InvisibleDataSelection
    {
        /// <summary>
        /// Holds one explicit path from the selection XML. Equality, which the Except calls in
        /// CompareSelections rely on, matches Path case-insensitively together with IsFolder and
        /// IsCold; IncludeSub plays no part in it.
        /// </summary>
        public class PathItems : IEquatable<PathItems>
        {
            public string Path { get; set; }
            public bool IsFolder { get; set; }
            public bool IncludeSub { get; set; }
            public bool IsCold { get; set; }

            /// <summary>
            /// A new item starts as an instant file entry with an empty path, and ParseXML then
            /// fills in whichever attributes it finds.
            /// </summary>
            public PathItems()
            {
                this.Path = "";
                this.IsFolder = false;
                this.IsCold = false;
            }

            public bool Equals(PathItems other)
            {
                if (other == null)
                {
                    return false;
                }

                return (string.Compare(Path, other.Path, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.CompareOptions.IgnoreCase) == 0) 
                        && IsFolder.Equals(other.IsFolder) && IsCold.Equals(other.IsCold);
            }

            /// <summary>
            /// Mixes the path's hash with the folder flag's hash; Except hashes items with this
            /// before it calls Equals.
            /// </summary>
            public override int GetHashCode()
            {
                int pathHash = Path == null ? 0 : Path.GetHashCode();
                int isFolderHash = IsFolder.GetHashCode();

                return pathHash ^ isFolderHash;
            }
        }

        /// <summary>
        /// Flag sets of predefined data categories. A category counts as chosen only when all of
        /// its bits are present, which is the test SaveSelections and ApplyDataOnPolicy use.
        /// </summary>
        public DalvoniaData InstantSmartSelections{ get; set; }
        public DalvoniaData ColdSmartSelections { get; set; }

        /// <summary>
        /// Explicit paths, split by the cold attribute, so each parsed item lands in exactly one of
        /// these two lists.
        /// </summary>
        public List<PathItems> InstantPaths { get; set; }
        public List<PathItems> ColdPaths { get; set; }
        public bool RunBackupNow { get; set; }

        /// <summary>
        /// These defaults select nothing and ask for a backup run, which is also what ParseXML
        /// returns for XML with no data nodes.
        /// </summary>
        public InvisibleDataSelection()
        {
            InstantSmartSelections = DalvoniaData.None;
            ColdSmartSelections = DalvoniaData.None;
            InstantPaths = new List<PathItems>();
            ColdPaths = new List<PathItems>();
            RunBackupNow = true;
        }

        /// <summary>
        /// Builds a fresh object from selection XML in the root/data layout and leaves this
        /// instance's lists untouched. LoadXml throws on malformed text and Convert.ToInt32 throws
        /// on a non-numeric smartselection; neither is caught here, so callers see the exception.
        /// </summary>
        InvisibleDataSelection ParseXML(string xml)
        {
            InvisibleDataSelection dsObj = new InvisibleDataSelection();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);

            // In system-backup mode both smart selections are forced to none whatever the XML
            // says, so both the comparison and the generated rules ignore them.
            if (Settings.GetInstance().IsSystemBackup())
            {
                dsObj.InstantSmartSelections = DalvoniaData.None;
                dsObj.ColdSmartSelections = DalvoniaData.None;
            }
            else
            {
                var smartSelectionsNode = xmlDoc.SelectSingleNode("root/data/smartselection");
                if (smartSelectionsNode != null)
                {
                    // The node holds the flag set as a decimal integer that is cast straight to
                    // the enum, so bits with no named member are kept as they are.
                    dsObj.InstantSmartSelections = (DalvoniaData)Convert.ToInt32(smartSelectionsNode.InnerText);
                }

                var smartSelectionsNodeCold = xmlDoc.SelectSingleNode("root/data/smartselection_cold");
                if (smartSelectionsNodeCold != null)
                {
                    dsObj.ColdSmartSelections = (DalvoniaData)Convert.ToInt32(smartSelectionsNodeCold.InnerText);
                }
            }

            // A missing forcerunbackup node means run now. Otherwise only the exact lower-case
            // text "true" turns it on, so "True" reads as false.
            var runBackupNowNode = xmlDoc.SelectSingleNode("root/data/forcerunbackup");
            if (runBackupNowNode == null)
            {
                RunBackupNow = true;
            }
            else
            {
                RunBackupNow = runBackupNowNode.InnerText.CompareTo("true") == 0;
            }

            XmlNodeList pathItems = xmlDoc.SelectNodes("root/data/paths/item");
            if (pathItems == null)
            {
                return dsObj;
            }

            foreach (XmlNode item in pathItems)
            {
                // An item without a path attribute, or with an empty one, is skipped rather than
                // treated as an error.
                if (item.Attributes == null || item.Attributes.Count == 0 || item.Attributes["path"] == null) continue;
                var itemPath = item.Attributes["path"].Value;
                if (string.IsNullOrEmpty(itemPath)) continue;
                PathItems pathItem = new PathItems();
                pathItem.Path = itemPath;
                // folder and cold are true only for the exact value "1"; any other value, or a
                // missing attribute, keeps the false default. Example: <item path="D:\Raw"
                // folder="1" cold="1"/> becomes a cold folder entry.
                if (item.Attributes["folder"] != null)
                {
                    pathItem.IsFolder = item.Attributes["folder"].Value == "1";
                }
                if (item.Attributes["cold"] != null)
                {
                    pathItem.IsCold = item.Attributes["cold"].Value == "1";
                }
                if (pathItem.IsCold)
                {
                    dsObj.ColdPaths.Add(pathItem);    
                }
                else
                {
                    dsObj.InstantPaths.Add(pathItem);
                }
                
            }
            return dsObj;
        }

        /// <summary>
        /// Reads the selection last written by SaveSelections. Returns null when the file does not
        /// exist or parses to empty text, and CompareSelections treats that null as a change; a
        /// file that is not well-formed XML makes Load throw.
        /// </summary>
        InvisibleDataSelection LoadSavedSelections()
        {
            InvisibleDataSelection dsObj = null;
            if (!File.Exists(Settings.GetInstance()._DalvoniaPaths.InvisibleClientDataSelectionPath))
            {
                return dsObj;
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(Settings.GetInstance()._DalvoniaPaths.InvisibleClientDataSelectionPath);
            if (!string.IsNullOrEmpty(xmlDoc.OuterXml))
            {
                dsObj = ParseXML(xmlDoc.OuterXml);
            }
            return dsObj;
        }

        /// <summary>
        /// Returns DataChanged at the first difference it finds, checking in this order: no saved
        /// selection, instant flags, cold flags, instant paths, cold paths. Nothing else is
        /// compared, so a change in forcerunbackup alone still gives Success.
        /// </summary>
        public PolicyErrors CompareSelections(string newSelectionsXml)
        {
            InvisibleDataSelection SavedDsObj = LoadSavedSelections();
            if(SavedDsObj == null)
            {
                return PolicyErrors.DataChanged;
            }

            InvisibleDataSelection NewDsObj = ParseXML(newSelectionsXml);

            if (NewDsObj.InstantSmartSelections != SavedDsObj.InstantSmartSelections)
            {
                return PolicyErrors.DataChanged;
            }

            if (NewDsObj.ColdSmartSelections != SavedDsObj.ColdSmartSelections)
            {
                return PolicyErrors.DataChanged;
            }

            // Except only finds items of its first list missing from the second, so it runs both
            // ways: a saved item missing from the new list is a change even when the counts match.
            if (NewDsObj.InstantPaths.Count() != SavedDsObj.InstantPaths.Count() 
                || NewDsObj.InstantPaths.Except(SavedDsObj.InstantPaths).Any()
                || SavedDsObj.InstantPaths.Except(NewDsObj.InstantPaths).Any())
            {
                return PolicyErrors.DataChanged;
            }

            // Cold paths get the same three-part test. The count check catches what Except cannot,
            // because Except treats its inputs as sets: new [A, A] against saved [A] leaves both
            // Except results empty, but the counts 2 and 1 return DataChanged.
            if (NewDsObj.ColdPaths.Count() != SavedDsObj.ColdPaths.Count()
                || NewDsObj.ColdPaths.Except(SavedDsObj.ColdPaths).Any()
                || SavedDsObj.ColdPaths.Except(NewDsObj.ColdPaths).Any())
            {
                return PolicyErrors.DataChanged;
            }

            return PolicyErrors.Success;
        }

        /// <summary>
        /// Turns the selection XML into everything the client needs and returns false if any step
        /// throws. The writes happen in sequence, so a failure after the data XML is written leaves
        /// that file updated while the saved selection still holds the old text. If the same XML is
        /// sent again, the comparison again reports a change and the save runs again.
        /// </summary>
        bool SaveSelections(string newXML)
        {
            //try to save selections
            try
            {
                //parse them
                InvisibleDataSelection DSObj = ParseXML(newXML);
                // Cold paths that also appear as instant paths are dropped before any rule is
                // built, so each such path gets only an instant rule.
                DSObj.FilterColdStorage();

                //generate the instant data XML
                DalvoniaDataManager.DalvoniaDataManager manager = new DalvoniaDataManager.DalvoniaDataManager();
                List<SingleRuleItem> ruleItems = new List<SingleRuleItem>();
                foreach (DalvoniaDataManager.DalvoniaData dataType in Enum.GetValues(typeof(DalvoniaDataManager.DalvoniaData)))
                {
                    // A category passes only when all of its bits are set in the selection.
                    // Example: (Desktop|Music) & Desktop gives back Desktop, so Desktop is
                    // included.
                    if ((dataType & DSObj.InstantSmartSelections) != dataType) continue;
                    List<DalvoniaDataManager.ZDataObj> lstDataObj = manager.GetDataObject(dataType);
                    foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObj)
                    {
                        foreach (DalvoniaDataManager.ZDataObj.ZPath path in dataObj.DataPaths)
                        {
                            // Each path of a chosen category becomes its own rule. The rule is
                            // recursive when the category path includes subfolders, and the
                            // category's single mask is attached as an include or an exclude
                            // extension list.
                            SingleRuleItem item = new SingleRuleItem(path.stPath, false, dataType, 
                            path.IsLibrary, path.LibraryID,
                            path.bIncludeSub ? RuleItem.RuleType.Recursive : RuleItem.RuleType.Single);  
                            if (dataObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.include_mask)
                            {
                                item.AddIncludeExtension(dataObj.Mask.stMask);
                            }
                            else
                            {
                                item.AddExcludedExtension(dataObj.Mask.stMask);
                            }
                            ruleItems.Add(item);
                        }
                    }
                }

                foreach (DalvoniaDataManager.DalvoniaData dataType in Enum.GetValues(typeof(DalvoniaDataManager.DalvoniaData)))
                {
                    if ((dataType & DSObj.ColdSmartSelections) != dataType) continue;
                    List<DalvoniaDataManager.ZDataObj> lstDataObj = manager.GetDataObject(dataType);
                    foreach (DalvoniaDataManager.ZDataObj dataObj in lstDataObj)
                    {
                        foreach (DalvoniaDataManager.ZDataObj.ZPath path in dataObj.DataPaths)
                        {
                            // Cold categories build the same rules as the instant loop above; the
                            // trailing true argument is the only difference.
                            SingleRuleItem item = new SingleRuleItem(path.stPath, false, dataType,
                            path.IsLibrary, path.LibraryID,
                            path.bIncludeSub ? RuleItem.RuleType.Recursive : RuleItem.RuleType.Single, true);
                            if (dataObj.Mask.type == DalvoniaDataManager.ZDataObj.ZMask.MaskType.include_mask)
                            {
                                item.AddIncludeExtension(dataObj.Mask.stMask);
                            }
                            else
                            {
                                item.AddExcludedExtension(dataObj.Mask.stMask);
                            }
                            ruleItems.Add(item);
                        }
                    }
                }

                // Explicit paths carry no category: folders become recursive rules and files
                // become single-file rules. Instant paths come first, then cold paths with the
                // trailing true flag.
                ruleItems.AddRange(DSObj.InstantPaths.Select(pathItem => pathItem.IsFolder
                                            ? new SingleRuleItem(pathItem.Path, 
                                                  false, DalvoniaData.None, false, "",
                                                  RuleItem.RuleType.Recursive)
                                            : new SingleRuleItem(pathItem.Path, 
                                                  false, DalvoniaData.None, false, "",
                                                  RuleItem.RuleType.Single)));

                ruleItems.AddRange(DSObj.ColdPaths.Select(pathItem => pathItem.IsFolder
                                            ? new SingleRuleItem(pathItem.Path,
                                                  false, DalvoniaData.None, false, "",
                                                  RuleItem.RuleType.Recursive, true)
                                            : new SingleRuleItem(pathItem.Path,
                                                  false, DalvoniaData.None, false, "",
                                                  RuleItem.RuleType.Single, true)));

                //save the instant data xml
                DataXMLGenerator xmlGen = new DataXMLGenerator(true);
                // The whole rule list, instant and cold together, is written as a single data XML
                // file.
                xmlGen.vGenerateDataXMLEx(Settings.GetInstance()._DalvoniaPaths.DataXMLPath, ruleItems);

                //save the xmlselection
                System.Xml.XmlDocument xmlDocNew = new System.Xml.XmlDocument();
                // The raw incoming XML is saved rather than the parsed object, so the next
                // CompareSelections reparses exactly the text that was received.
                xmlDocNew.LoadXml(newXML);
                Settings.SaveXml(xmlDocNew, Settings.GetInstance()._DalvoniaPaths.InvisibleClientDataSelectionPath);

                //apply the policies of the client and the backup manager
                ApplyDataOnPolicy(DSObj);

                return true;
            }
            //we failed to save the selections, so return false
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Pushes the instant flags and both path lists to the client policy. Each named category
        /// gets a 0 or 1 entry under a fixed key; for example, Pictures becomes "Photos" and
        /// FavoritesBookmarks becomes "Bookmarks". Enum members that the switch does not list get
        /// no entry, and the cold flags are not passed on at all.
        /// </summary>
        void ApplyDataOnPolicy(InvisibleDataSelection DSObj)
        {
            Dictionary<string, int> data = new Dictionary<string, int>();
            foreach (DalvoniaDataManager.DalvoniaData dataType in Enum.GetValues(typeof(DalvoniaDataManager.DalvoniaData)))
            {
                // The entries are set through the indexer rather than Add, so an enum value that
                // GetValues returns twice overwrites its entry instead of throwing.
                int dataVal = (dataType & DSObj.InstantSmartSelections) == dataType ? 1 : 0;
                switch (dataType)
                {
                    case DalvoniaDataManager.DalvoniaData.Desktop:
                        {
                            data["Desktop"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.EmailMessages:
                        {
                            data["Mail"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.OfficeDocuments:
                        {
                            data["Documents"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.Pictures:
                        {
                            data["Photos"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.Music:
                        {
                            data["Music"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.Videos:
                        {
                            data["Videos"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.Office:
                        {
                            data["Office"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.FavoritesBookmarks:
                        {
                            data["Bookmarks"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.Financial:
                        {
                            data["Financial"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.Miscellaneous:
                        {
                            data["Miscellaneous"] = dataVal;
                            break;
                        }
                    case DalvoniaDataManager.DalvoniaData.Books:
                        {
                            data["Books"] = dataVal;
                            break;
                        }
                }
            }

            List<string> paths = new List<string>();
            foreach (PathItems item in DSObj.InstantPaths)
            {
                // In both lists, folder paths go through PathHelper.AddBS and file paths are
                // passed unchanged.
                string path = item.IsFolder ? PathHelper.AddBS(item.Path) : item.Path;
                paths.Add(path);
            }

            List<DalvoniaDataManager.ColdStorageDataObject> coldPaths =
                new List<ColdStorageDataObject>();
            foreach (PathItems item in DSObj.ColdPaths)
            {
                string path = item.IsFolder ? PathHelper.AddBS(item.Path) : item.Path;

                // Each cold path becomes a cold-storage object whose Name holds the same text as
                // its Path.
                DalvoniaDataManager.ColdStorageDataObject coldPath = new ColdStorageDataObject()
                                                    {
                                                        Path = path,
                                                        Name = path,
                                                        dataType = DalvoniaDataManager.DalvoniaData.ColdStorage
                                                    };
                coldPaths.Add(coldPath);
            }
            Policy policy = new Policy();
            policy.ApplyDataonPolicy(data, paths, false, coldPaths);
        }

        /// <summary>
        /// Removes every cold item whose path matches an instant item's path, ignoring case, and
        /// whose folder flag is the same. Example: an instant folder C:\Docs removes a cold folder
        /// c:\docs but keeps a cold file C:\Docs.
        /// </summary>
        private void FilterColdStorage()
        {
            ColdPaths.RemoveAll(x=> InstantPaths.Exists(y => string.Compare(y.Path, x.Path, StringComparison.OrdinalIgnoreCase) == 0 && y.IsFolder == x.IsFolder));
        }

        /// <summary>
        /// Applies the selection only when it differs from the saved one. For null or empty input
        /// it returns false with forceRunNow false, and when nothing changed it returns true with
        /// forceRunNow false; otherwise it returns the result of SaveSelections. CompareSelections
        /// runs outside any try, so an exception from reading the saved file or parsing the new XML
        /// reaches the caller.
        /// </summary>
        public bool ApplySelections(string SelectionXml, out bool forceRunNow)
        {
            forceRunNow = false;

            if (string.IsNullOrEmpty(SelectionXml))
            {
                return false;
            }

            PolicyErrors compareResult = CompareSelections(SelectionXml);
            if (compareResult == PolicyErrors.Success)
            {
                return true;
            }
            
            // The flag is read with the same rule as ParseXML: absent means true, otherwise only
            // the exact text "true" sets it. If the XML cannot be loaded, the error is swallowed
            // and forceRunNow stays false; SaveSelections then fails on the same text and returns
            // false.
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(SelectionXml);
                var runBackupNowNode = xmlDoc.SelectSingleNode("root/data/forcerunbackup");
                if (runBackupNowNode == null)
                {
                    forceRunNow = true;
                }
                else
                {
                    forceRunNow = runBackupNowNode.InnerText.CompareTo("true") == 0;
                }
            }
            catch (Exception)
            {
            }

            return SaveSelections(SelectionXml);
        }

    }
}
