namespace ManicTime.Client.Tracker.LocalStoreWriting
{
    /// <summary>
    /// Pairs an activity id with its timeline type.
    /// </summary>
    public class LocalStoreActivityKey
    {
        public string TimelineType { get; }

        public int ActivityId { get; }

        public LocalStoreActivityKey(string timelineType, int activityId)
        {
            TimelineType = timelineType;
            ActivityId = activityId;
        }
    }
}
