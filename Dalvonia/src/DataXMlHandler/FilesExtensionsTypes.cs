namespace Dalvonia.DataXMlHandler
{
    /// <summary>
    /// The kinds of extension groups: the policy file's Extensions groups, the stream rules and
    /// the thumbnail sets.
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
