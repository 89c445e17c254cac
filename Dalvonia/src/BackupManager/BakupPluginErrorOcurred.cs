using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// A backup plug-in error that concerns more than one file, such as bad settings or a full disk.
    /// </summary>
    public delegate void BakupPluginErrorOcurred(DalvoniaErrorCodes eErrorCode, string sMessage);
}
