/*
 * Keeps the selection policy file and the data XML in step. ApplyDataonPolicy replaces the Data,
 * Paths and ColdPaths sections of the policy file with the caller's values and saves the file. It
 * can then call vGenerateDataXML, which loads the saved file again and builds a list of rules.
 * Each enabled smart selection adds one rule for each of its data paths, and each Path and
 * ColdPath entry adds one rule. DataXMLGenerator then writes these rules to the data XML. Because
 * generation reads the file back from disk, the save has to happen first.
 */
using System.Collections.Generic;
using System.Xml;
using DalvoniaDataManager;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The selection policy file: which smart selections are on (Data), the selected paths (Paths,
    /// folders ending in a separator) and the cold-storage paths (ColdPaths).
    /// </summary>
    public class Policy
    {
        /// <param name="bGenerateDataXML">whether the data XML is generated again from the policy</param>
        public void ApplyDataonPolicy(Dictionary<string, int> dicData, List<string> lstPaths, bool bGenerateDataXML, List<ColdStorageDataObject> lstColdPaths)
        {
            string sPolicyPath = Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath;
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sPolicyPath);
            // Each key becomes an element name, so every key must be a valid XML name or
            // CreateElement throws. Generation later accepts only a value of exactly 1.
            XmlElement xeData = xeReplaceSection(xDoc, "Data");
            foreach (KeyValuePair<string, int> kvData in dicData)
            {
                xeData.AppendChild(xDoc.CreateElement(kvData.Key)).InnerText = kvData.Value.ToString();
            }
            XmlElement xePaths = xeReplaceSection(xDoc, "Paths");
            foreach (string sPath in lstPaths)
            {
                xePaths.AppendChild(xDoc.CreateElement("Path")).InnerText = sPath;
            }
            XmlElement xeColdPaths = xeReplaceSection(xDoc, "ColdPaths");
            foreach (ColdStorageDataObject oCold in lstColdPaths)
            {
                // The type attribute holds the numeric value of the data type. Generation reads
                // only the element text.
                XmlElement xeCold = xDoc.CreateElement("Path");
                xeCold.SetAttribute("name", oCold.Name);
                xeCold.SetAttribute("type", ((int)oCold.dataType).ToString());
                xeCold.InnerText = oCold.Path;
                xeColdPaths.AppendChild(xeCold);
            }
            Settings.SaveXml(xDoc, sPolicyPath);
            // Runs after SaveXml, because vGenerateDataXML loads the policy from disk rather than
            // using xDoc.
            if (bGenerateDataXML)
            {
                vGenerateDataXML(true);
            }
        }

        private static XmlElement xeReplaceSection(XmlDocument xDoc, string sName)
        {
            // Only the first child with this name is removed. The fresh section is added as the
            // last child of the root, so the order of sections in the file can change.
            XmlNode xnOld = xDoc.DocumentElement.SelectSingleNode(sName);
            if (xnOld != null)
            {
                xDoc.DocumentElement.RemoveChild(xnOld);
            }
            return (XmlElement)xDoc.DocumentElement.AppendChild(xDoc.CreateElement(sName));
        }

        /// <summary>
        /// The names the invisible data selection records the smart selections under.
        /// </summary>
        private static readonly Dictionary<string, DalvoniaData> dicPolicyDataNames = new Dictionary<string, DalvoniaData>
        {
            { "Desktop", DalvoniaData.Desktop }, { "Mail", DalvoniaData.EmailMessages },
            { "Documents", DalvoniaData.OfficeDocuments }, { "Photos", DalvoniaData.Pictures },
            { "Music", DalvoniaData.Music }, { "Videos", DalvoniaData.Videos }, { "Office", DalvoniaData.Office },
            { "Bookmarks", DalvoniaData.FavoritesBookmarks }, { "Financial", DalvoniaData.Financial },
            { "Miscellaneous", DalvoniaData.Miscellaneous }, { "Books", DalvoniaData.Books }
        };

        /// <summary>
        /// Writes the data XML from the policy file: its smart selections (Data entries), its paths and, when bWithCold, its cold paths.
        /// </summary>
        public static void vGenerateDataXML(bool bWithCold)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath);
            List<SingleRuleItem> lstRules = new List<SingleRuleItem>();
            global::DalvoniaDataManager.DalvoniaDataManager oManager = new global::DalvoniaDataManager.DalvoniaDataManager();
            // These XPaths begin at a root named Policy. ApplyDataonPolicy writes under whatever
            // root the file has.
            foreach (XmlNode xnData in xDoc.SelectNodes("Policy/Data/*"))
            {
                DalvoniaData dataType;
                // For example, <Photos>1</Photos> maps to Pictures and is used. <Photos>0</Photos>
                // and an unknown name such as <Games>1</Games> are both skipped.
                if (xnData.InnerText != "1" || !dicPolicyDataNames.TryGetValue(xnData.Name, out dataType))
                {
                    continue;
                }
                foreach (ZDataObj oObject in oManager.GetDataObject(dataType))
                {
                    foreach (ZDataObj.ZPath oPath in oObject.DataPaths)
                    {
                        // Each data path gets its own rule that includes rather than excludes. The
                        // rule is Recursive when bIncludeSub is set and Single otherwise.
                        SingleRuleItem oRule = new SingleRuleItem(oPath.stPath, false, dataType, oPath.IsLibrary, oPath.LibraryID,
                            oPath.bIncludeSub ? RuleItem.RuleType.Recursive : RuleItem.RuleType.Single);
                        // Any mask type other than include_mask goes to the excluded list.
                        if (oObject.Mask.type == ZDataObj.ZMask.MaskType.include_mask)
                        {
                            oRule.AddIncludeExtension(oObject.Mask.stMask);
                        }
                        else
                        {
                            oRule.AddExcludedExtension(oObject.Mask.stMask);
                        }
                        lstRules.Add(oRule);
                    }
                }
            }
            // Selected paths are added before cold paths, and only the cold paths carry the cold
            // flag.
            vAddPathRules(xDoc.SelectNodes("Policy/Paths/Path"), lstRules, false);
            vAddPathRules(xDoc.SelectNodes("Policy/ColdPaths/Path"), lstRules, true);
            new DataXMLGenerator(bWithCold).vGenerateDataXMLEx(Settings.GetInstance()._DalvoniaPaths.DataXMLPath, lstRules);
        }

        private static void vAddPathRules(XmlNodeList xnlPaths, List<SingleRuleItem> lstRules, bool bCold)
        {
            foreach (XmlNode xnPath in xnlPaths)
            {
                string sPath = xnPath.InnerText;
                // A trailing separator marks a folder. For example, "C:/Docs/" becomes a Recursive
                // rule for "C:/Docs", while "C:/Docs/a.txt" becomes a Single rule. TrimEnd removes
                // every trailing separator, so "/" alone turns into an empty path.
                bool bFolder = sPath.EndsWith("/") || sPath.EndsWith("\\");
                lstRules.Add(new SingleRuleItem(bFolder ? sPath.TrimEnd('/', '\\') : sPath, false, DalvoniaData.None, false, "",
                    bFolder ? RuleItem.RuleType.Recursive : RuleItem.RuleType.Single, bCold));
            }
        }
    }
}
