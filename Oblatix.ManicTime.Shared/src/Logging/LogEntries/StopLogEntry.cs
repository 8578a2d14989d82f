namespace Oblatix.ManicTime.Shared.Logging.LogEntries
{
    /// <summary>
    /// Written when a log stops.
    /// </summary>
    public class StopLogEntry
    {
        /// <summary>
        /// Takes plain strings, unlike StartLogEntry, which reads from SystemInfo.
        /// </summary>
        public StopLogEntry(string applicationName, string applicationVersion)
        {
            ApplicationName = applicationName;
            ApplicationVersion = applicationVersion;
        }

        public string ApplicationName { get; }

        public string ApplicationVersion { get; }
    }
}
