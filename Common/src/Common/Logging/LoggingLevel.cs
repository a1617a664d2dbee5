namespace MitalixLogging
{
    /// <summary>
    /// Logging levels, least detailed first. The parts log the same steps under different names,
    /// so each level has its aliases.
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
