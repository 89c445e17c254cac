/*
 * Holds the switch Logger checks before every write; it is false by default.
 */
namespace Dalvonia.CommonTypes
{
    public class LoggerSettings
    {
        public bool LoggingEnabled { get; set; }
    }
}
