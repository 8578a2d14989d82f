/*
 * Wraps a sequence of events into an EventBatchEvent array in the constructor, tagging each event
 * with its short runtime class name.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class EventBatchCreated
    {
        public EventBatchEvent[] Events { get; set; }

        public EventBatchCreated(IEnumerable<object> events)
        {
            Events = events.Select(e => new EventBatchEvent{ EventType = e.GetType().Name, Event = e }).ToArray();
        }
    }
}
