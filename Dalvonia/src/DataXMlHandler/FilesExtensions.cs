using System.Collections.Generic;
using DalvoniaSharedLib;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// One group of extensions (lower case, without "*" or the dot) and how the backup treats its
    /// files: streamable, compressed or not, with a thumbnail or not.
    /// </summary>
    public class FilesExtensions
    {
        public FilesExtensionsTypes enumExtensiontype { get; set; }
        public bool bForceCompress { get; set; }
        public bool bGenerateThumbnail { get; set; }
        public bool bIsStreamable { get; set; }
        public bool bSkipCompression { get; set; }
        public List<string> lstExtensions { get; private set; }

        public FilesExtensions()
        {
            enumExtensiontype = FilesExtensionsTypes.NotSet;
            lstExtensions = new List<string>();
        }

        /// <summary>
        /// Adds an extension such as "DOC", ".doc" or "*.doc" as "doc"; an empty one or a repeat
        /// is not added.
        /// </summary>
        public void vAddExtension(string sExtension)
        {
            string sNormalized = RuleItem.sNormalizeExtension(sExtension);
            if (sNormalized != "" && !lstExtensions.Contains(sNormalized))
            {
                lstExtensions.Add(sNormalized);
            }
        }

        /// <summary>
        /// The first group of the lists that holds the extension (".jpg" or "jpg"), or null.
        /// </summary>
        public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> dicLists)
        {
            if (dicLists == null)
            {
                return null;
            }
            string sNormalized = RuleItem.sNormalizeExtension(sExtension);
            if (sNormalized == "")
            {
                return null;
            }
            foreach (FilesExtensions oGroup in dicLists.Values)
            {
                if (oGroup != null && oGroup.lstExtensions.Contains(sNormalized))
                {
                    return oGroup;
                }
            }
            return null;
        }
    }
}
