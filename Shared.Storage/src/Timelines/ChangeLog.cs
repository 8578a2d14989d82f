using ManicTime.Storage;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// State of one change log. A private log continues from the public change it was started
    /// after; a null range means the log holds no change.
    /// </summary>
    public class ChangeLog
    {
        public string Key { get; }

        public ChangeLogRange CommitedRange { get; }

        public RandomSequence ContinuesFrom { get; }

        public RandomSequence LastGarbageCollectedChangeId { get; }

        public ChangeLog(string key, ChangeLogRange commitedRange, RandomSequence continuesFrom, RandomSequence lastGarbageCollectedChangeId)
        {
            Key = key;
            CommitedRange = commitedRange;
            ContinuesFrom = continuesFrom;
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
        }
    }

    public class ChangeLogRange
    {
        public RandomSequence From { get; }

        public RandomSequence To { get; }

        public ChangeLogRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }

        public override bool Equals(object obj)
        {
            return obj is ChangeLogRange other && Equals(other.From, From) && Equals(other.To, To);
        }

        public override int GetHashCode()
        {
            return (From?.GetHashCode() ?? 0) * 397 ^ (To?.GetHashCode() ?? 0);
        }
    }
}
