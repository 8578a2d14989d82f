using System;
using System.IO;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// The process-wide log, written to &lt;logsDir&gt;/ManicTime.log once Configure has run;
    /// entries before that are dropped.
    /// </summary>
    public static class ApplicationLog
    {
        private const string Name = "Application";
        private static volatile AsyncRollingFile _file;

        public static void Configure(string logsDir)
        {
            _file = new AsyncRollingFile(Path.Combine(logsDir, "ManicTime.log"), 7, 3, 10, null, _ => { });
        }

        public static void WriteError(Exception ex)
        {
            Write(LogEntryType.Error, ex, ex?.ToString());
        }

        public static void WriteError(string message)
        {
            Write(LogEntryType.Error, null, message);
        }

        public static void WriteInfo(string message)
        {
            Write(LogEntryType.Info, null, message);
        }

        /// <summary>
        /// Waits until every entry written so far is in the file.
        /// </summary>
        public static void Flush()
        {
            _file?.FlushAsync().Wait();
        }

        private static void Write(LogEntryType level, Exception exception, string body)
        {
            // Errors of the log's own file have nowhere else to go, so they are dropped.
            _file?.AppendAsync(ApplicationLogLineFormatter.FormatLine(level, exception, Name, body) + "\r\n");
        }
    }
}
