using System.Collections.Generic;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// An immutable snapshot of a stored timeline. A master has only a public change log; a
    /// replica also has a private one holding the changes not yet published.
    /// </summary>
    public class Timeline
    {
        public string TimelineKey { get; }

        public string Name { get; }

        /// <summary>
        /// The home environment.
        /// </summary>
        public string EnvironmentId { get; }

        public ChangeLogSchema Schema { get; }

        public ChangeLog PublicChangeLog { get; }

        public ChangeLog PrivateChangeLog { get; }

        public string PublicChangeLogKey => PublicChangeLog.Key;

        public string PrivateChangeLogKey => PrivateChangeLog?.Key;

        public Dictionary<string, TimelineProperty> Properties { get; }

        public int LastEntityId { get; }

        /// <summary>
        /// Changes on every save; a save must pass the timestamp it read.
        /// </summary>
        public RandomSequence Timestamp { get; }

        public Timeline(string timelineKey, string name, string environmentId, ChangeLogSchema schema, ChangeLog publicChangeLog,
            ChangeLog privateChangeLog, Dictionary<string, TimelineProperty> properties, int lastEntityId, RandomSequence timestamp)
        {
            TimelineKey = timelineKey;
            Name = name;
            EnvironmentId = environmentId;
            Schema = schema;
            PublicChangeLog = publicChangeLog;
            PrivateChangeLog = privateChangeLog;
            Properties = properties;
            LastEntityId = lastEntityId;
            Timestamp = timestamp;
        }

        /// <summary>
        /// The newest change across both logs.
        /// </summary>
        public RandomSequence GetLastChangeId()
        {
            return PrivateChangeLog?.CommitedRange?.To ?? PublicChangeLog.CommitedRange?.To;
        }

        public Timeline SetProperty(string name, string value, bool isPublic)
        {
            return With(TimelinePropertyUpdates.Empty.Set(name, value, isPublic).ApplyTo(Properties));
        }

        public Timeline DeleteProperty(string name)
        {
            return With(TimelinePropertyUpdates.Empty.Delete(name).ApplyTo(Properties));
        }

        private Timeline With(Dictionary<string, TimelineProperty> properties)
        {
            return new Timeline(TimelineKey, Name, EnvironmentId, Schema, PublicChangeLog, PrivateChangeLog, properties, LastEntityId, Timestamp);
        }
    }
}
