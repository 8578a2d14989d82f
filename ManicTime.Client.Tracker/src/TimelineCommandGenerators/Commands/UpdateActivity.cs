using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// Moves the start or end of an activity; a null time stays as it is.
    /// </summary>
    public class UpdateActivity
    {
        public Guid ActivityKey { get; }

        public DateTimeOffset? StartTime { get; }

        public DateTimeOffset? EndTime { get; }

        public UpdateActivity(Guid activityKey, DateTimeOffset? startTime, DateTimeOffset? endTime)
        {
            ActivityKey = activityKey;
            StartTime = startTime;
            EndTime = endTime;
        }
    }
}
