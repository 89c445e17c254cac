using System.Collections.Generic;

namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// One group of extensions (kept lower-case, without the dot) and how the backup treats its
    /// files: streamable (copied raw), forced compression, skipped compression, thumbnails.
    /// </summary>
    public class FilesExtensions
    {
        private readonly List<string> lstExtensionsOfType = new List<string>();

        public FilesExtensionsTypes enumExtensiontype { get; set; }
        public bool bIsStreamable { get; set; }
        public bool bForceCompress { get; set; }
        public bool bSkipCompression { get; set; }
        public bool bGenerateThumbnail { get; set; }

        public List<string> lstExtensions
        {
            get { return lstExtensionsOfType; }
        }

        public void vAddExtension(string sExtension)
        {
            string sKey = sNormalize(sExtension);
            if (!string.IsNullOrEmpty(sKey) && !lstExtensionsOfType.Contains(sKey))
            {
                lstExtensionsOfType.Add(sKey);
            }
        }

        /// <summary>
        /// The first group of dicLists that holds the extension (given with or without its dot, e.g.
        /// ".txt"); null when none does or there are no lists.
        /// </summary>
        public static FilesExtensions oSearchForExtensionOnFilesLists(string sExtension, Dictionary<FilesExtensionsTypes, FilesExtensions> dicLists)
        {
            string sKey = sNormalize(sExtension);
            if (dicLists == null || string.IsNullOrEmpty(sKey))
            {
                return null;
            }
            foreach (FilesExtensions oGroup in dicLists.Values)
            {
                if (oGroup != null && oGroup.lstExtensionsOfType.Contains(sKey))
                {
                    return oGroup;
                }
            }
            return null;
        }

        private static string sNormalize(string sExtension)
        {
            return (sExtension ?? "").Trim().TrimStart('.').ToLower();
        }
    }
}
