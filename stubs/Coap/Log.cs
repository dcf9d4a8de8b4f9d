// Stands in for the CoAP library's log settings; this stand-in writes no log, so the level is only stored.
namespace CoAP.Log
{
    public enum LogLevel
    {
        Error
    }

    public static class LogManager
    {
        public static LogLevel Level { get; set; }
    }
}
