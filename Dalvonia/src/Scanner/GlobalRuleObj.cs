using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Scanner
{
    /// <summary>
    /// A rule that applies to every scanned location: a path (a folder, with or without its
    /// subfolders, or a file), whether it includes or excludes, and for exclusion the conditions
    /// a file must meet to be dropped (mask, size, date). A rule without any condition covers all
    /// files under its path.
    /// </summary>
    public class GlobalRuleObj
    {
        private string sPath = "";
        private List<Regex> lstMasks = new List<Regex>();

        public string Path
        {
            get { return sPath; }
            set { sPath = sNormalizePath(value); }
        }
        public bool IncludeSubDir { get; set; }
        public ExcludeRule RuleType { get; set; }
        public MaskType maskType { get; set; }
        /// <summary>
        /// Bytes; files bigger than this are excluded. 0 means no size limit.
        /// </summary>
        public long SizeRule { get; set; }
        /// <summary>
        /// Files last written before this time are excluded. DateTime.MinValue means no date limit.
        /// </summary>
        public DateTime TimeRule { get; set; }

        public GlobalRuleObj()
        {
            RuleType = ExcludeRule.Exclude;
            maskType = MaskType.ExcludeList;
            TimeRule = DateTime.MinValue;
        }

        /// <summary>
        /// The path without trailing separators ("/" stays "/").
        /// </summary>
        public static string sNormalizePath(string sValue)
        {
            string sTrimmed = (sValue ?? "").Trim();
            while (sTrimmed.Length > 1 && (sTrimmed.EndsWith("/") || sTrimmed.EndsWith("\\")))
            {
                sTrimmed = sTrimmed.Substring(0, sTrimmed.Length - 1);
            }
            return sTrimmed;
        }

        /// <summary>
        /// Sets the mask: wildcards separated by ";" or "," (e.g. "*.tmp;*.bak") or, when bIsRegEx,
        /// one regular expression; both are matched against the file name without regard to
        /// case. A bad regular expression throws ArgumentException.
        /// </summary>
        public void UpdateMask(string sMask, bool bIsRegEx)
        {
            lstMasks = new List<Regex>();
            if (String.IsNullOrEmpty(sMask))
            {
                return;
            }
            if (bIsRegEx)
            {
                lstMasks.Add(new Regex(sMask, RegexOptions.IgnoreCase));
                return;
            }
            foreach (string sPart in sMask.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string sWildcard = sPart.Trim();
                if (sWildcard != "")
                {
                    lstMasks.Add(new Regex("^" + Regex.Escape(sWildcard).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
                }
            }
        }

        public bool bHasMask
        {
            get { return lstMasks.Count > 0; }
        }

        public bool bMaskMatches(string sFileName)
        {
            foreach (Regex oMask in lstMasks)
            {
                if (oMask.IsMatch(sFileName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Whether the file lies under the rule's path: the path itself, a file directly in it,
        /// or, with IncludeSubDir, a file in any of its subfolders.
        /// </summary>
        public bool bCovers(string sFilePath)
        {
            if (sPath == "")
            {
                return false;
            }
            if (String.Equals(sFilePath, sPath, StringComparison.Ordinal))
            {
                return true;
            }
            string sPrefix = sPath.EndsWith("/") || sPath.EndsWith("\\") ? sPath : sPath + System.IO.Path.DirectorySeparatorChar;
            if (!sFilePath.StartsWith(sPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            return IncludeSubDir || sFilePath.IndexOf(System.IO.Path.DirectorySeparatorChar, sPrefix.Length) < 0;
        }

        /// <summary>
        /// Whether this rule's conditions drop the file (for an exclude rule): any one condition
        /// that fails the file drops it, and a rule with no condition drops every file it covers.
        /// </summary>
        public bool bExcludesFile(FileInfo fiFile)
        {
            bool bHasCondition = false;
            if (bHasMask)
            {
                bool bMatches = bMaskMatches(fiFile.Name);
                if (maskType == MaskType.ExcludeList ? bMatches : !bMatches)
                {
                    return true;
                }
                bHasCondition = true;
            }
            if (SizeRule > 0)
            {
                if (fiFile.Length > SizeRule)
                {
                    return true;
                }
                bHasCondition = true;
            }
            if (TimeRule > DateTime.MinValue)
            {
                if (fiFile.LastWriteTime < TimeRule)
                {
                    return true;
                }
                bHasCondition = true;
            }
            return !bHasCondition;
        }
    }
}
