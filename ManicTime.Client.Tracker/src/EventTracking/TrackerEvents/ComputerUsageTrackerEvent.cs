using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;

namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    /// <summary>
    /// The computer usage changed; Time is when the new usage began (for idleness, the last input).
    /// </summary>
    public class ComputerUsageTrackerEvent : TrackerEvent
    {
        public ComputerUsageType UsageType { get; }

        public string Source { get; }

        public ComputerUsageTrackerEvent(DateTimeOffset time, ComputerUsageType usageType, string source)
            : base(time)
        {
            UsageType = usageType;
            Source = source;
        }
    }
}
