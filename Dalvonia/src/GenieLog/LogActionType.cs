namespace GenieLog
{
    /// <summary>
    /// ERROR and Error are two members, as the callers name them.
    /// </summary>
    public enum LogActionType
    {
        DATA,
        ERROR,
        Error,
        Warning,
        GeneralInfo,
        IO,
        Security
    }
}
