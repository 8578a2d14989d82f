using System.Runtime.InteropServices;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging.LogEntries
{
    /// <summary>
    /// Written when a log starts.
    /// </summary>
    public class StartLogEntry
    {
        /// <summary>
        /// OS and runtime descriptions are read from RuntimeInformation once, at construction.
        /// </summary>
        public StartLogEntry(SystemInfo info)
        {
            ApplicationName = info.ApplicationName;
            ApplicationVersion = info.ApplicationVersion.ToString();
            OperatingSystem = RuntimeInformation.OSDescription;
            DotNet = RuntimeInformation.FrameworkDescription;
        }

        public string ApplicationName { get; }

        public string ApplicationVersion { get; }

        public string OperatingSystem { get; }

        public string DotNet { get; }
    }
}
