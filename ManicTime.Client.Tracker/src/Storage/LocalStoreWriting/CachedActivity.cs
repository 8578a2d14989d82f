using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// The last stored change of an activity, with the key of its group.
    /// </summary>
    public class CachedActivity
    {
        public Change Change { get; }

        public string GroupKey { get; }

        public CachedActivity(Change change, string groupKey)
        {
            Change = change;
            GroupKey = groupKey;
        }
    }
}
