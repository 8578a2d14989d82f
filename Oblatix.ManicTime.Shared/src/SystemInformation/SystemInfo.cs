using System;
using System.Reflection;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// The running application's name and version, from the entry assembly.
    /// </summary>
    public class SystemInfo
    {
        private SystemInfo()
        {
            // GetEntryAssembly can be null, in which case the name is "Tracker" and the version is
            // 0.0.0.0.
            var entryAssemblyName = Assembly.GetEntryAssembly()?.GetName();
            ApplicationName = entryAssemblyName?.Name ?? "Tracker";
            ApplicationVersion = entryAssemblyName?.Version ?? new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Built once, when the type initializes.
        /// </summary>
        public static SystemInfo Current { get; } = new SystemInfo();

        public string ApplicationName { get; }

        public Version ApplicationVersion { get; }
    }
}
