/*
 * Appends log entries as text lines to a rolling file through AsyncRollingFile. Each line holds
 * the level, the entry's class name and the entry serialized as JSON with the shared default
 * settings. If the constructor gets a size limit of zero or less, no file is created and every add
 * call returns without writing. Start and stop entries carry application details taken from
 * SystemInfo.Current.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class LocalStoreLog
    {
        private readonly AsyncRollingFile _file;

        public LocalStoreLog(string filePath, string tempPath, int maxFileSizeInMb, int maxOldFileCount)
        {
            if (maxFileSizeInMb > 0)
            {
                _file = new AsyncRollingFile(filePath, 7, maxOldFileCount, maxFileSizeInMb, tempPath, ApplicationLog.WriteError);
            }
        }

        public void AddStartAsync()
        {
            AddAsync(LogEntryType.Info, CreateStart());
        }

        public void AddStopAsync()
        {
            AddAsync(LogEntryType.Info, CreateStop());
        }

        public void AddAsync(LogEntryType level, object entry)
        {
            // A null file means logging was turned off by a size limit of zero or less. Null
            // entries are dropped rather than serialized.
            if (_file == null || entry == null)
            {
                return;
            }

            // Each entry becomes exactly one line ending in CRLF, and the entry's class name fills
            // the category slot.
            _file.AppendAsync($"{ApplicationLogLineFormatter.FormatLine(level, null, entry.GetType().Name, JsonConvert.SerializeObject(entry, JsonSettings.Default))}\r\n");
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private StopLogEntry CreateStop()
        {
            return new StopLogEntry(SystemInfo.Current.ApplicationName, SystemInfo.Current.ApplicationVersion.ToString());
        }

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private StartLogEntry CreateStart()
        {
            return new StartLogEntry(SystemInfo.Current);
        }
    }
}
