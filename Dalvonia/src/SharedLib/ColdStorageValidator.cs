using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// Tells whether a file belongs to cold storage: it lies under one of the policy file's cold
    /// paths (Policy/ColdPaths/Path, folders ending in a separator), as the last data selection
    /// recorded them.
    /// </summary>
    public class ColdStorageValidator
    {
        private readonly List<string> lstColdPaths = new List<string>();

        public ColdStorageValidator()
        {
            string sPolicyPath = Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath;
            if (!File.Exists(sPolicyPath))
            {
                return;
            }
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sPolicyPath);
            foreach (XmlNode xnPath in xDoc.SelectNodes("Policy/ColdPaths/Path"))
            {
                if (!String.IsNullOrEmpty(xnPath.InnerText.Trim()))
                {
                    lstColdPaths.Add(xnPath.InnerText.Trim());
                }
            }
        }

        public bool IsColdStorageFile(string sPath)
        {
            if (String.IsNullOrEmpty(sPath))
            {
                return false;
            }
            // Windows paths compare without case; Linux file names are case-sensitive.
            StringComparison eCompare = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string sFullPath = Path.GetFullPath(sPath);
            foreach (string sColdPath in lstColdPaths)
            {
                string sColdFull = Path.GetFullPath(sColdPath).TrimEnd('/', '\\');
                if (String.Equals(sFullPath, sColdFull, eCompare))
                {
                    return true;
                }
                if (sFullPath.StartsWith(sColdFull + Path.DirectorySeparatorChar, eCompare))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
