using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace MitalixLogging
{
    /// <summary>
    /// Writes time-stamped log lines to the log file, or to standard error when none is set
    /// </summary>
    public static class MitalixLogger
    {
        private static readonly object _lock = new object();

        /// <summary>
        /// The log file; null writes to standard error
        /// </summary>
        public static string LogFileName { get; private set; }

        /// <summary>
        /// The most detailed level written
        /// </summary>
        public static LoggingLevel LevelWritten { get; private set; } = LoggingLevel.Normal;

        /// <summary>
        /// Set the log file and the levels written from the VerboseLogging / DebugLogging items
        /// </summary>
        public static void Configure(string logFileName, bool verboseLogging, bool debugLogging)
        {
            LogFileName = logFileName;
            LevelWritten = debugLogging ? LoggingLevel.Trace : verboseLogging ? LoggingLevel.Verbose : LoggingLevel.Normal;
        }

        public static void Log(LoggingLevel level, string message)
        {
            if (level > LevelWritten)
            {
                return;
            }

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message);
            lock (_lock)
            {
                if (string.IsNullOrEmpty(LogFileName))
                {
                    Console.Error.WriteLine(line);
                }
                else
                {
                    File.AppendAllText(LogFileName, line + Environment.NewLine);
                }
            }
        }

        public static void Log(LoggingLevel level, Exception ex, string message)
        {
            Log(level, string.Format("{0}: {1}", message, ex));
        }

        public static void FunctionEnter([CallerMemberName] string function = "")
        {
            Log(LoggingLevel.Trace, string.Format("Enter {0}", function));
        }

        public static void FunctionExit([CallerMemberName] string function = "")
        {
            Log(LoggingLevel.Trace, string.Format("Exit {0}", function));
        }
    }
}
