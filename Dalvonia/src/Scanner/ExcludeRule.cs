namespace Scanner
{
    /// <summary>
    /// Whether a global rule keeps (Include) or drops (Exclude) the files it covers.
    /// </summary>
    public enum ExcludeRule
    {
        Include,
        Exclude
    }
}
