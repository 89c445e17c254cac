using System;
using System.Collections.Generic;
using System.IO;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// What the account's plan and the online service allow, saved with the configuration.
    /// </summary>
    public class OnlineSettings
    {
        public enum PlanType
        {
            Standard = 0,
            Encrypted = 1
        }

        /// <summary>
        /// The account's server, as GetServerURL answered it.
        /// </summary>
        public string ServerURL { get; set; }
        public PlanType AccountPlan { get; set; }
        public string EncryptionPassword { get; set; }
        public bool IsIntelligentArchive { get; set; }
        public bool IsOCREnabled { get; set; }
        /// <summary>
        /// Extensions read by OCR, separated by ";", for example "pdf;tif".
        /// </summary>
        public string OCRExtensionList { get; set; }
        public bool AllowNonLocalDrivesBackup { get; set; }
        /// <summary>
        /// The account's cold storage capacity in bytes; 0 when the plan has none.
        /// </summary>
        public ulong ColdStorageCapacity { get; set; }

        public IEnumerable<string> OCRExtensions
        {
            get
            {
                List<string> lstExtensions = new List<string>();
                foreach (string sExtension in (OCRExtensionList ?? "").Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    lstExtensions.Add(sExtension.Trim().TrimStart('.').ToLower());
                }
                return lstExtensions;
            }
        }

        public bool IntelligentAndOCR()
        {
            return IsIntelligentArchive && IsOCREnabled;
        }

        public bool IsOCRFile(string sPath)
        {
            if (!IntelligentAndOCR())
            {
                return false;
            }
            string sExtension = Path.GetExtension(sPath).TrimStart('.').ToLower();
            return new List<string>(OCRExtensions).Contains(sExtension);
        }
    }
}
