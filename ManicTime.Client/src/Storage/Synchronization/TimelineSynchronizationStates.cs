/*
 * Immutable pair of the local and remote synchronization states of one timeline.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace ManicTime.Client.Storage.Synchronization
{
    public class TimelineSynchronizationStates
    {
        public TimelineSynchronizationState Local { get; }

        public TimelineSynchronizationState Remote { get; }

        public TimelineSynchronizationStates(TimelineSynchronizationState local, TimelineSynchronizationState remote)
        {
            Local = local;
            Remote = remote;
        }
    }
}
