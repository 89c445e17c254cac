namespace DalvoniaSharedLib
{
    /// <summary>
    /// CES staging: when enabled every staged file is zipped and encrypted and named by the CES
    /// handler's sequence number. Read from the CESConfig section of the settings.
    /// </summary>
    public class DalvoniaCESConfig
    {
        public bool CESEnabled { get; set; }
    }
}
