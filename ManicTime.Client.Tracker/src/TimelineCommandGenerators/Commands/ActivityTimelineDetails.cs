namespace ManicTime.Client.Tracker.TimelineCommandGenerators.Commands
{
    public class ActivityTimelineDetails
    {
        public string TimelineType { get; }

        /// <summary>
        /// Null when the group GroupKey names exists already.
        /// </summary>
        public TimelineGroup Group { get; }

        public string GroupKey { get; }

        /// <summary>
        /// Null for computer-usage activities, which name only a group.
        /// </summary>
        public string Name { get; }

        public ActivityTimelineDetails(string timelineType, TimelineGroup group, string groupKey, string name)
        {
            TimelineType = timelineType;
            Group = group;
            GroupKey = groupKey;
            Name = name;
        }
    }
}
