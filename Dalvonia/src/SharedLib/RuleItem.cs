/*
 * Defines a rule with a path, an exclude flag and two extension lists. Subclasses fill these
 * through the constructor and the protected setters. Masks are split on ";", then each part is
 * normalized and added only once. The Query methods append the rule's data to a list the caller
 * owns and never clear it.
 */
using System;
using System.Collections.Generic;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// A selection rule: its location, whether it excludes, and the extensions it includes or
    /// excludes. Extensions are kept without "*" or the leading dot, in lower case.
    /// </summary>
    public class RuleItem
    {
        public enum RuleType
        {
            Single,
            Recursive
        }

        public string sPath { get; protected set; }
        public bool bExclude { get; protected set; }
        public bool bIncludeAllExtensions { get; set; }
        public bool bIsBackupAndOCR { get; set; }
        protected List<string> lstIncludedExtensions = new List<string>();
        protected List<string> lstExcludedExtensions = new List<string>();

        public RuleItem(string sRulePath, bool bExcludeRule)
        {
            sPath = sRulePath;
            bExclude = bExcludeRule;
        }

        public static string sNormalizeExtension(string sExtension)
        {
            // A null value is treated as an empty string. For example, " *.DOCX" becomes "docx",
            // and "*.*" becomes "*" because TrimStart removes '*' before '.'.
            return (sExtension ?? "").Trim().TrimStart('*').TrimStart('.').ToLower();
        }

        /// <summary>
        /// Adds each extension of a mask such as "*.doc;*.docx"; "*" or "*.*" adds none.
        /// </summary>
        private static void vAddMask(List<string> lstTarget, string sMask)
        {
            foreach (string sPart in (sMask ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string sExtension = sNormalizeExtension(sPart);
                // A bare "*" normalizes to "" and "*.*" normalizes to "*", and both are skipped.
                // So "*.doc;*.DOC;*.*" adds only "doc".
                if (sExtension != "" && sExtension != "*" && !lstTarget.Contains(sExtension))
                {
                    lstTarget.Add(sExtension);
                }
            }
        }

        public void AddIncludeExtension(string sMask)
        {
            vAddMask(lstIncludedExtensions, sMask);
        }

        public void AddExcludedExtension(string sMask)
        {
            vAddMask(lstExcludedExtensions, sMask);
        }

        public void QueryLocations(ref List<string> lstLocations)
        {
            // The path is appended after the entries already in the list, so calling this for
            // several rules collects all of their locations.
            lstLocations.Add(sPath);
        }

        public void QueryIncludedExtensions(ref List<string> lstExtensions)
        {
            lstExtensions.AddRange(lstIncludedExtensions);
        }

        public void QueryExcludedExtensions(ref List<string> lstExtensions)
        {
            lstExtensions.AddRange(lstExcludedExtensions);
        }
    }
}
