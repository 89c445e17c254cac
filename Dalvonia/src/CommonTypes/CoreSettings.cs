using System.IO;
using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// The core's global settings: the log it writes and the files it reads the selection policy from.
    /// </summary>
    public class CoreSettings
    {
        /// <summary>
        /// Points the logger at the given file name and applies the configuration's EnableLog.
        /// </summary>
        public int nLoadGlobalSettings(string sLogFileName)
        {
            CoreStaticMembers.ologger.sLogFileName = sLogFileName;
            CoreStaticMembers.ologger._settings.LoggingEnabled = Settings.GetInstance()._Configurations.EnableLog;
            return 0;
        }

        public string PolicyXMLFilePath
        {
            get { return Settings.GetInstance()._DalvoniaPaths.PolicyXMLPath; }
        }

        public string SmartSelectionsFilePath
        {
            get { return Path.Combine(Settings.sProgramFolder, "SmartSelections.xml"); }
        }

        /// <summary>
        /// AppConfig:CPUMode (NormalMode or TurboMode); NormalMode when it is missing or unknown.
        /// </summary>
        public eunmCPUMode CPUMode
        {
            get { return Settings.GetInstance().eGetAppConfigEnum("AppConfig:CPUMode", eunmCPUMode.NormalMode); }
        }
    }
}
