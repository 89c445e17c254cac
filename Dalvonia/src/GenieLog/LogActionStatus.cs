/*
 * The status tag that Logger.LogToFile writes first on a line, before the action type.
 */
namespace GenieLog
{
    public enum LogActionStatus
    {
        Start,
        Complete,
        Fail,
        Error,
        ActionFailure,
        WARNING
    }
}
