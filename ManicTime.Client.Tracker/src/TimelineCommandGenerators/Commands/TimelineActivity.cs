/*
 * Holds one activity's key, its start and end times, and its per-timeline details as read-only
 * values set once by the constructor.
 */
using System;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    /// <summary>
    /// One activity, written to the timeline of each of its details.
    /// </summary>
    public class TimelineActivity
    {
        public Guid Key { get; }

        public DateTimeOffset StartTime { get; }

        public DateTimeOffset EndTime { get; }

        public ActivityTimelineDetails[] TimelineDetails { get; }

        /// <summary>
        /// Stores the arguments as given, with no check that endTime follows startTime.
        /// </summary>
        public TimelineActivity(Guid key, DateTimeOffset startTime, DateTimeOffset endTime, ActivityTimelineDetails[] timelineDetails)
        {
            Key = key;
            StartTime = startTime;
            EndTime = endTime;
            TimelineDetails = timelineDetails;
        }
    }
}
