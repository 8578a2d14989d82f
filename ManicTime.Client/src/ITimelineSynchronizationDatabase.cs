/*
 * The read operations shared by the local and remote synchronization stores. These are the current
 * state of a timeline by key, and a batch of public changes after a given change id.
 */
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public interface ITimelineSynchronizationDatabase
    {
        Task<TimelineSynchronizationState> GetTimelineStateAsync(
            string timelineKey,
            CancellationToken cancellationToken);

        Task<TimelineSynchronizationChanges> GetNewPublicChangesAsync(
            string timelineKey,
            RandomSequence afterChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken);
    }
}
