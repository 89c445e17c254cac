using System;
using System.Collections.Generic;
using System.IO;
using DalvoniaSharedLib;

namespace Scanner
{
    /// <summary>
    /// The rules every SearchDir of one merge shares: the global include/exclude rules (the
    /// client's own folders, auto-exclude entries, filters, hybrid and cache folders) and whether
    /// folders on non-local (network) drives are scanned.
    /// </summary>
    public class ScanOptions
    {
        public bool m_bAllowNonLocalDrives;
        private List<GlobalRuleObj> m_lstGlobalRules;

        /// <summary>
        /// Starts the rule list with the client's own folders (program and data folder), which
        /// are never backed up; AddGlobalRules appends to it.
        /// </summary>
        public void CreateExcludedPathsList()
        {
            m_lstGlobalRules = new List<GlobalRuleObj>();
            foreach (string sOwnFolder in new string[] { Settings.sProgramFolder, Settings.GetInstance().sDataFolder })
            {
                GlobalRuleObj oRule = new GlobalRuleObj();
                oRule.Path = sOwnFolder;
                oRule.IncludeSubDir = true;
                oRule.RuleType = ExcludeRule.Exclude;
                m_lstGlobalRules.Add(oRule);
            }
        }

        public void AddGlobalRules(List<GlobalRuleObj> lstRules)
        {
            m_lstGlobalRules.AddRange(lstRules);
        }

        /// <summary>
        /// Whether the global rules drop the file. Of the rules that cover the file and speak
        /// about it (an exclude rule whose conditions drop it, an include rule whose mask, if any,
        /// matches), the one with the longest path decides; on a tie exclusion wins.
        /// </summary>
        public bool bIsExcludedFile(FileInfo fiFile)
        {
            GlobalRuleObj oDecider = null;
            if (m_lstGlobalRules == null)
            {
                return false;
            }
            foreach (GlobalRuleObj oRule in m_lstGlobalRules)
            {
                if (!oRule.bCovers(fiFile.FullName))
                {
                    continue;
                }
                bool bSpeaks = oRule.RuleType == ExcludeRule.Exclude ? oRule.bExcludesFile(fiFile)
                    : (!oRule.bHasMask || oRule.bMaskMatches(fiFile.Name));
                if (!bSpeaks)
                {
                    continue;
                }
                if (oDecider == null || oRule.Path.Length > oDecider.Path.Length
                    || (oRule.Path.Length == oDecider.Path.Length && oRule.RuleType == ExcludeRule.Exclude))
                {
                    oDecider = oRule;
                }
            }
            return oDecider != null && oDecider.RuleType == ExcludeRule.Exclude;
        }

        /// <summary>
        /// False for a folder on a network drive unless non-local drives are allowed; the
        /// innermost mounted drive holding the folder decides.
        /// </summary>
        public bool bIsAllowedFolder(string sFolder)
        {
            return m_bAllowNonLocalDrives || LocalDrivesEnumHandler.ForceGetDriveType(sFolder) != DalvoniaSharedLib.DriveType.Network;
        }
    }
}
