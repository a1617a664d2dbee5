namespace MitalixLogging
{
    /// <summary>
    /// Logging levels, least detailed first. The code logs under each level's first name; the other names stay,
    /// as the log's level labels are written from the enum's names.
    /// </summary>
    public enum LoggingLevel
    {
        Error,
        exception = Error,

        Auditing,
        full = Auditing,

        Normal,
        normal = Normal,
        Debug = Normal,

        Verbose,
        debug = Verbose,
        Detailed = Verbose,

        Trace,
        trace = Trace,
        VeryDetailed = Trace,
    }
}
