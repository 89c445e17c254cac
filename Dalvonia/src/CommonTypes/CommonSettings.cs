using System.Reflection;
using DalvoniaSharedLib;

namespace Dalvonia.CommonTypes
{
    /// <summary>
    /// Settings every part of the core shares: the program's version and the backup cache folder.
    /// </summary>
    public class CommonSettings
    {
        /// <summary>
        /// The program's version as major.minor.build, for example "1.0.0".
        /// </summary>
        public string ApplicationVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        /// <summary>
        /// The folder files are staged in before upload: the configuration's CacheFolder.
        /// </summary>
        public string BackupCacheFolderPath
        {
            get { return Settings.GetInstance()._Configurations.CacheFolder; }
        }
    }
}
