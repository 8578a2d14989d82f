using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Master and Replica are the only ways to build one, which keeps IsReplica consistent with the
    /// other values.
    /// </summary>
    public class CreateTimeline
    {
        public string TimelineKey { get; }

        public SystemEnvironment HomeEnvironment { get; }

        public int LastEntityId { get; }

        public string Name { get; }

        public ChangeLogSchema Schema { get; }

        public TimelineProperty[] Properties { get; }

        public SystemEnvironment CurrentEnvironment { get; }

        public bool IsReplica { get; }

        private CreateTimeline(string timelineKey, SystemEnvironment homeEnvironment, int lastEntityId, string name, ChangeLogSchema schema,
            TimelineProperty[] properties, SystemEnvironment currentEnvironment, bool isReplica)
        {
            TimelineKey = timelineKey;
            HomeEnvironment = homeEnvironment;
            LastEntityId = lastEntityId;
            Name = name;
            Schema = schema;
            Properties = properties;
            CurrentEnvironment = currentEnvironment;
            IsReplica = isReplica;
        }

        /// <summary>
        /// A master is created where it lives: the home and current environment are the same,
        /// entity ids start at 0, and there are no properties.
        /// </summary>
        public static CreateTimeline Master(string timelineKey, string name, ChangeLogSchema schema, SystemEnvironment environment)
        {
            return new CreateTimeline(timelineKey, environment, 0, name, schema, new TimelineProperty[0], environment, false);
        }

        /// <summary>
        /// A replica carries its home's last entity id and properties, while CurrentEnvironment is
        /// the local one.
        /// </summary>
        public static CreateTimeline Replica(string timelineKey, SystemEnvironment homeEnvironment, int lastEntityId, string name,
            ChangeLogSchema schema, TimelineProperty[] properties, SystemEnvironment currentEnvironment)
        {
            return new CreateTimeline(timelineKey, homeEnvironment, lastEntityId, name, schema, properties, currentEnvironment, true);
        }
    }
}
