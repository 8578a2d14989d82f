using System;

namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    public abstract class TrackerEvent
    {
        /// <summary>
        /// When the state or application applies from; Inactive events carry the last input time.
        /// </summary>
        public DateTimeOffset Time { get; }

        protected TrackerEvent(DateTimeOffset time)
        {
            Time = time;
        }
    }
}
