namespace DalvoniaSharedLib
{
    /// <summary>
    /// How hard the backup may use the machine: Normal pauses between copied blocks, Turbo copies
    /// flat out.
    /// </summary>
    public enum eunmCPUMode
    {
        NormalMode,
        TurboMode
    }
}
