/*
 * Turns the data folder given at construction into the full paths of the client's files and
 * folders, each property joining fixed names onto it. Paths are rebuilt on every read, and nothing
 * is created or checked on disk.
 */
using System.IO;

namespace DalvoniaSharedLib
{
    /// <summary>
    /// The client's files and folders, all under its one data folder.
    /// </summary>
    public class DalvoniaPaths
    {
        private readonly string sRoot;

        public DalvoniaPaths(string sDataFolder)
        {
            sRoot = sDataFolder;
        }

        /// <summary>
        /// Joins the parts in order, so sUnder("Invisible", "Settings.xml") under data folder D
        /// gives D/Invisible/Settings.xml, using the platform separator.
        /// </summary>
        private string sUnder(params string[] arrParts)
        {
            string sPath = sRoot;
            foreach (string sPart in arrParts)
            {
                sPath = Path.Combine(sPath, sPart);
            }
            return sPath;
        }

        public string ConfigPath { get { return sUnder("Config.xml"); } }
        public string MachineInfoPath { get { return sUnder("MachineInfo.xml"); } }
        public string PolicyXMLPath { get { return sUnder("Policy.xml"); } }
        /// <summary>
        /// This is the one path not built from the data folder. It resolves against
        /// Settings.sProgramFolder, which is read each time this property is read.
        /// </summary>
        public string RulesXMLPath { get { return Path.Combine(Settings.sProgramFolder, "Rules.xml"); } }
        public string DataXMLPath { get { return sUnder("Data.xml"); } }
        public string FiltersPath { get { return sUnder("Filters.xml"); } }
        public string AutoExcludeXMLPath { get { return sUnder("AutoExclude.xml"); } }
        public string AutoExcludeXMLPathEx { get { return sUnder("AutoExcludeEx.xml"); } }
        public string InvisibleClientSettingsPath { get { return sUnder("Invisible", "Settings.xml"); } }
        public string InvisibleClientFiltersPath { get { return sUnder("Invisible", "Filters.xml"); } }
        public string InvisibleClientDataSelectionPath { get { return sUnder("Invisible", "DataSelection.xml"); } }
        public string CESTempFolder { get { return sUnder("CESTemp"); } }
        public string DeDupTempFolderPath { get { return sUnder("DeDupTemp"); } }
        public string SnapshotDBPath { get { return sUnder("RestoreSnapshot.db"); } }
        /// <summary>
        /// CES state lives in its own CES subfolder, apart from the CESTemp staging folder.
        /// </summary>
        public string CESSequencePath { get { return sUnder("CES", "Sequence.txt"); } }
        public string CESMetaDataPath { get { return sUnder("CES", "MetaData.xml"); } }
        public string ServerActivationLockPath { get { return sUnder("ServerActivation.lock"); } }
    }
}
