using System;
using System.Collections.Generic;
using System.Xml;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Writes the data XML that DataXMLHandler reads back: one Item a rule, with path, exclude,
    /// mask, masktype (0 include list, 1 exclude list), type (0 recursive, 1 single) and, when the
    /// account backs up with OCR, ocrb.
    /// </summary>
    public class DataXMLGenerator
    {
        private bool bIncludeCold;

        /// <param name="bWithCold">whether cold-storage rules are written too</param>
        public DataXMLGenerator(bool bWithCold)
        {
            bIncludeCold = bWithCold;
        }

        public void vGenerateDataXMLEx(string sDataXMLPath, List<SingleRuleItem> lstRules)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xeRoot = xDoc.CreateElement("Data");
            xDoc.AppendChild(xeRoot);
            bool bOCR = Settings.GetInstance()._OnlineSettings.IntelligentAndOCR();
            foreach (SingleRuleItem oRule in lstRules)
            {
                if (oRule.IsCold && !bIncludeCold)
                {
                    continue;
                }
                XmlElement xeItem = xDoc.CreateElement("Item");
                xeItem.SetAttribute("path", oRule.sPath);
                xeItem.SetAttribute("exclude", oRule.bExclude ? "1" : "0");
                bool bExcludeList = oRule.sIncludedMask == "" && oRule.sExcludedMask != "";
                xeItem.SetAttribute("mask", bExcludeList ? oRule.sExcludedMask : oRule.sIncludedMask);
                xeItem.SetAttribute("masktype", bExcludeList ? "1" : "0");
                xeItem.SetAttribute("type", oRule.Type == RuleItem.RuleType.Recursive ? "0" : "1");
                if (oRule.IsCold)
                {
                    xeItem.SetAttribute("cold", "1");
                }
                if (bOCR)
                {
                    xeItem.SetAttribute("ocrb", "1");
                }
                xeRoot.AppendChild(xeItem);
            }
            Settings.SaveXml(xDoc, sDataXMLPath);
        }

        /// <summary>
        /// A rules-file path with "~" or environment variables such as %HOME% expanded.
        /// </summary>
        public static IEnumerable<string> GetFilteredPath(string sPath)
        {
            List<string> lstPaths = new List<string>();
            string sExpanded = Environment.ExpandEnvironmentVariables(sPath ?? "").Trim();
            if (sExpanded.StartsWith("~"))
            {
                sExpanded = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + sExpanded.Substring(1);
            }
            if (sExpanded != "")
            {
                lstPaths.Add(sExpanded);
            }
            return lstPaths;
        }
    }
}
