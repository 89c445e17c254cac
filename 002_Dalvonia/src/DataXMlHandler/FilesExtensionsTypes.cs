namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// The groups of extensions the policy and the stream rules sort files into.
    /// </summary>
    public enum FilesExtensionsTypes
    {
        NotSet,
        OfficeFiles,
        FinancialFiles,
        Photoes,
        Music,
        Videos,
        Misc,
        Custom,
        GenerateThumbs,
        RAWImage
    }
}
