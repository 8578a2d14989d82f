/*
 * Immutable snapshot of one side's synchronization position for a timeline. DoSynchronizeAsync
 * compares a local and a remote snapshot to choose what to transfer, and replaces them with new
 * snapshots after every batch.
 */
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client
{
    public class TimelineSynchronizationState
    {
        public string TimelineKey { get; }
        public string TimelineName { get; }
        public SystemEnvironment HomeEnvironment { get; }
        public ChangeLogSchemaType SchemaType { get; }
        /// <summary>
        /// Null means this side has no public changes; ordering between the two sides uses its
        /// Sequence.
        /// </summary>
        public RandomSequence LastPublicChangeId { get; }
        /// <summary>
        /// When true and both sides' public ids are equal, private changes are sent unless the
        /// direction is RemoteToLocal.
        /// </summary>
        public bool PrivateChangesExist { get; }
        /// <summary>
        /// Changes up to this id may be gone, so the other side must not lag behind it.
        /// </summary>
        public RandomSequence LastGarbageCollectedChangeId { get; }
        /// <summary>
        /// A master local timeline is accepted only with the LocalToRemote direction.
        /// </summary>
        public bool IsMaster { get; }

        public TimelineSynchronizationState(string timelineKey, string timelineName,
            SystemEnvironment homeEnvironment, ChangeLogSchemaType schemaType, RandomSequence lastPublicChangeId, bool privateChangesExist,
	        RandomSequence lastGarbageCollectedChangeId,
            bool isMaster)
        {
            this.TimelineKey = timelineKey;
            this.TimelineName = timelineName;
            this.HomeEnvironment = homeEnvironment;
            this.SchemaType = schemaType;
            LastPublicChangeId = lastPublicChangeId;
            PrivateChangesExist = privateChangesExist;
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
            IsMaster = isMaster;
        }
    }
}
