/*
 * Declares the server-side timeline store. Besides the shared reads, it can look up a server
 * timeline by schema name, create a master timeline, take public changes under a lock key, and
 * release that lock.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public interface IRemoteTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
    {
        /// <summary>
        /// ServerTimelineSynchronizationStateHandler treats a null result as "no master yet" and
        /// then calls CreateTimelineMasterAsync.
        /// </summary>
        Task<TimelineSynchronizationState> GetServerTimelineStateAsync(
            string schemaName,
            CancellationToken cancellationToken);

        /// <summary>
        /// The state handler passes null for both key and name, with overwriteIfExists false. It
        /// sets isReadOnly to true only when the server type is ManicTimeServer.
        /// </summary>
        Task<TimelineSynchronizationState> CreateTimelineMasterAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            bool isReadOnly,
            bool overwriteIfExists,
            CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            ChangeLogSchemaType schemaType,
            string expectedEnvironmentId,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            string publicChangeLogLockKey,
            CancellationToken cancellationToken);

        Task UnlockPublicIfLockedAsync(
            string timelineKey,
            string lockKey,
            CancellationToken cancellationToken);
    }
}
