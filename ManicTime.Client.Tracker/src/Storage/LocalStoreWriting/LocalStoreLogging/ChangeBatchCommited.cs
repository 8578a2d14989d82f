/*
 * Holds one timeline's committed change batch. The constructor copies the timeline key, the last
 * change ids before and after the update, the last entity id and the changes from the given state
 * object.
 */
using System.Diagnostics.CodeAnalysis;
using Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Storage;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging
{
    public class ChangeBatchCommited
    {
        public string TimelineKey { get; set; }

        public RandomSequence LastChangeIdBeforeUpdate { get; set; }

        public RandomSequence LastChangeIdAfterUpdate { get; set; }

        public int LastEntityIdAfterUpdate { get; set; }

        public Change[] Changes { get; set; }

        public ChangeBatchCommited(LocalStoreChangeGeneratorTimelineState state)
        {
            TimelineKey = state.TimelineKey;
            LastChangeIdBeforeUpdate = state.LastChangeIdBeforeUpdate;
            LastChangeIdAfterUpdate = state.LastChangeIdAfterUpdate;
            LastEntityIdAfterUpdate = state.LastEntityIdAfterUpdate;
            // Only the array reference is copied, so this object shares its elements with the
            // state.
            Changes = state.Changes;
        }
    }
}
