using DalvoniaSharedLib;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// A backup plug-in finished a file with the given code; bEmptyCheckSum is true for block-level
    /// or block-source files staged under CES.
    /// </summary>
    public delegate void FileProcessingCompleted(string sFilePath, DalvoniaErrorCodes eErrorCode, bool bEmptyCheckSum);
}
