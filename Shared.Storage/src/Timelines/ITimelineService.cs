using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// Timelines and their change logs. Saves take the timeline (or its timestamp) the caller read
    /// and fail with DBConcurrencyException when it was saved since.
    /// </summary>
    public interface ITimelineService
    {
        Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);

        Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken);

        Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken);

        Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken);

        /// <summary>
        /// Writes to a master's public log, or to a replica's private log.
        /// </summary>
        Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, bool publishSavedEvent, CancellationToken cancellationToken);

        /// <summary>
        /// Appends to the public log and drops the private changes it contains.
        /// </summary>
        Task<Timeline> ImportPublicChangesAsync(Timeline timeline, Change[] changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, CancellationToken cancellationToken);

        Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// Public then private changes after the given id, oldest first.
        /// </summary>
        Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount,
            CancellationToken cancellationToken);

        /// <summary>
        /// Renumbers the private changes after the public head when the head moved, and returns up
        /// to maxChangeCount of them.
        /// </summary>
        Task<TimelineChanges> PrepareAndGetPrivateChangesAsync(Timeline timeline, int maxChangeCount, CancellationToken cancellationToken);

        Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken);

        /// <summary>
        /// The newest change of the entity with this key, or null.
        /// </summary>
        Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken);

        Task ChangeTimelineToMasterAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken);

        Task ChangeTimelineToReplicaAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken);
    }

    public interface ITimelineDatabase : ITimelineService
    {
    }
}
