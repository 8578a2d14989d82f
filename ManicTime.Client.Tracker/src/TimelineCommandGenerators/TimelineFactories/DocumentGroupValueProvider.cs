using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories
{
    /// <summary>
    /// The Documents-timeline group of a document, e.g. the host of a web page.
    /// </summary>
    public class DocumentGroupValueProvider
    {
        public TimelineGroup GetGroup(DocumentInfo document)
        {
            var key = document.DocumentGroupName;
            return new TimelineGroup(ChangeLogSchemas.Documents.Type.Name, key, key, null, null, null, null, document.DocumentType,
                GroupColors.FromKey(key), null, null);
        }
    }
}
