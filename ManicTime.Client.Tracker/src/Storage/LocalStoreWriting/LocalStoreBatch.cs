using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// Events taken from the queue together, and how far their commit got.
    /// </summary>
    public class LocalStoreBatch
    {
        public TrackerEvent[] Events { get; }

        /// <summary>
        /// Null until the commands are generated, once per batch.
        /// </summary>
        public Dictionary<TimelineCommandType, object[]> CommandsByCommandType { get; set; }

        public HashSet<string> CommitedTimelineKeys { get; } = new HashSet<string>();

        public LocalStoreChangeGeneratorTimelineState CommitingChangeGeneratorTimelineState { get; set; }

        public LocalStoreBatch(TrackerEvent[] events)
        {
            Events = events;
        }
    }
}
