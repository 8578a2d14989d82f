/*
 * Declares the device-side timeline store used in synchronization. Besides reading state and
 * public changes, it can create a replica timeline from a server master, delete a timeline with a
 * reason, hand out private changes, and accept public changes. The replica and delete members are
 * called by ServerTimelineSynchronizationStateHandler while it sets up local state.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public interface ILocalTimelineSynchronizationDatabase : ITimelineSynchronizationDatabase
    {
        /// <summary>
        /// ServerTimelineSynchronizationStateHandler fills every argument from the remote state. It
        /// passes the remote LastPublicChangeId sequence as lastMasterChangeSequence, which is null
        /// when the master has no public change yet.
        /// </summary>
        Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            SystemEnvironment homeEnvironment,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken);

        /// <summary>
        /// The reason text is supplied by the caller, for example "Timeline key changed" or the
        /// message of a synchronization exception.
        /// </summary>
        Task DeleteTimelineAsync(
            string timelineKey,
            string reason,
            CancellationToken cancellationToken);

        Task<Change[]> PrepareAndGetPrivateChangesAsync(
            string timelineKey,
            RandomSequence expectedLastChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken);

        Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            int? lastMasterChangeSequence,
            CancellationToken cancellationToken);
    }
}
