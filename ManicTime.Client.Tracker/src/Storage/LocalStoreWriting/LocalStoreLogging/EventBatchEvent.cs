/*
 * Holds an event object next to a string naming its type, as EventBatchCreated fills it.
 */
using System.Diagnostics.CodeAnalysis;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class EventBatchEvent
    {
        public string EventType { get; set; }

        public object Event { get; set; }
    }
}
