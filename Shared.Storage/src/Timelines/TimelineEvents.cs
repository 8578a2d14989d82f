using System;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Before is null on create, after is null on delete.
    /// </summary>
    public class TimelineSavedEvent
    {
        public Timeline TimelineBeforeSave { get; }

        public Timeline TimelineAfterSave { get; }

        public TimelineSavedEvent(Timeline timelineBeforeSave, Timeline timelineAfterSave)
        {
            TimelineBeforeSave = timelineBeforeSave;
            TimelineAfterSave = timelineAfterSave;
        }
    }

    public class TimelineChanges
    {
        /// <summary>
        /// A timeline paired with change entries.
        /// </summary>
        public Timeline Timeline { get; }

        public Change[] Changes { get; }

        public TimelineChanges(Timeline timeline, Change[] changes)
        {
            Timeline = timeline;
            Changes = changes;
        }
    }

    public class TimelineNotFoundException : Exception
    {
        /// <summary>
        /// Kept so callers can tell which timeline was missing without parsing the message.
        /// </summary>
        public string TimelineKey { get; }

        public TimelineNotFoundException(string timelineKey)
            : base($"Timeline not found: {timelineKey}")
        {
            TimelineKey = timelineKey;
        }
    }
}
