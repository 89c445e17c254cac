namespace DalvoniaSharedLib
{
    /// <summary>
    /// Branding of the build: when branded, the product name replaces "Dalvonia" in task names.
    /// </summary>
    public class BrandingVars
    {
        public bool IsBranded { get; set; }
        public string ProductName { get; set; }
    }
}
