using System;

namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// A stored activity's id, timeline type, group key and time span.
    /// </summary>
    public class LocalStoreActivity
    {
        public int ActivityId { get; }

        public string TimelineType { get; }

        public string GroupKey { get; }

        public DateTimeOffset Start { get; }

        public DateTimeOffset End { get; }

        public LocalStoreActivity(int activityId, string timelineType, string groupKey, DateTimeOffset start, DateTimeOffset end)
        {
            ActivityId = activityId;
            TimelineType = timelineType;
            GroupKey = groupKey;
            Start = start;
            End = end;
        }
    }
}
