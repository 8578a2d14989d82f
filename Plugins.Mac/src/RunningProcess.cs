using AppKit;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Mac
{
    public class RunningProcess
    {
        public int ProcessId { get; private set; }
        public string ProcessName { get; private set; }
        public string FileName { get; private set; }

        /// <summary>
        /// FileName stays null when the application has no bundle URL.
        /// </summary>
        public static RunningProcess GetProcess(NSRunningApplication app)
        {
            var process = new RunningProcess();
            process.ProcessName = app.LocalizedName;
            process.ProcessId = app.ProcessIdentifier;
            if (app.BundleUrl != null)
            {
                process.FileName = app.BundleUrl.Path;
            }
            return process;
        }

        /// <summary>
        /// Only the process id, name and file path are known here; the remaining ActiveProcess
        /// fields are passed as null and the name fills two slots.
        /// </summary>
        public ActiveProcess GetActiveProcess()
        {
            return new ActiveProcess(
                ProcessId,
                ProcessName,
                null,
                FileName,
                null,
                ProcessName,
                null,
                null,
                null,
                null);
        }
    }
}
