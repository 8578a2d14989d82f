using System.IO;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>
    /// The Applications-timeline group of a process, keyed by its file name (else its process name).
    /// </summary>
    public class ApplicationGroupValueProvider
    {
        public virtual TimelineGroup GetGroup(ActiveProcess process)
        {
            // The part after the last separator, e.g. C:\Apps\a.exe gives a.exe; null stays null.
            var fileName = Path.GetFileName(process.FileName);
            // On a null or empty file name the process name is the key. The key holds no folder,
            // so the same file name in any folder shares one group.
            var key = string.IsNullOrEmpty(fileName) ? process.ProcessName : fileName;
            return new TimelineGroup(ChangeLogSchemas.Applications.Type.Name, key, process.ProductName ?? process.ProcessName, fileName, process.Company,
                process.FileName, process.Description, null, GroupColors.FromKey(key), process.Icon16, process.Icon32);
        }
    }
}
