namespace Scanner
{
    /// <summary>
    /// How an exclude rule reads its mask: ExcludeList drops the files that match it, IncludeList
    /// keeps only the files that match it.
    /// </summary>
    public enum MaskType
    {
        ExcludeList,
        IncludeList
    }
}
