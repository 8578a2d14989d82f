using System;
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLogLineFormatter
    {
        /// <summary>
        /// One line without its line break: local time with offset, level, name and body, separated
        /// by tabs, then the exception's type and message when there is one. Line breaks and tabs
        /// inside are escaped.
        /// </summary>
        public static string FormatLine(LogEntryType level, Exception exception, string name, string body)
        {
            var time = new DateTimeOffset(Clock.DateTimeNow()).ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
            var line = $"{time}\t{level}\t{Escape(name)}\t{Escape(body)}";
            return exception == null ? line : $"{line}\t{Escape(exception.GetType().FullName)}: {Escape(exception.Message)}";
        }

        private static string Escape(string text)
        {
            return text?.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }
    }
}
