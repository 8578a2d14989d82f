/*
 * Picks a maximum change id for an array of changes and signals through the out flag stop.
 */
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Synchronization
{
    public interface ITimelineSynchronizerMaxChangeIdFilterProvider
    {
        RandomSequence GetMaxChangeId(Change[] changes, out bool stop);
    }
}
