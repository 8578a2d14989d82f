using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// The changes generated for one timeline, to be committed together. EntityKeyByEntityId holds
    /// the activity key (Guid) or group key (string) of every entity the changes name.
    /// </summary>
    public class LocalStoreChangeGeneratorTimelineState
    {
        public string TimelineKey { get; }

        public RandomSequence LastChangeIdBeforeUpdate { get; }

        public int LastEntityIdBeforeUpdate { get; }

        public Change[] Changes { get; }

        public Dictionary<int, object> EntityKeyByEntityId { get; }

        /// <summary>
        /// The id of the last change, which the store holds once the commit went through.
        /// </summary>
        public RandomSequence LastChangeIdAfterUpdate => Changes.Length == 0 ? LastChangeIdBeforeUpdate : Changes[Changes.Length - 1].ChangeId;

        public int LastEntityIdAfterUpdate => Math.Max(LastEntityIdBeforeUpdate, Changes.Select(c => c.EntityId).DefaultIfEmpty(0).Max());

        public LocalStoreChangeGeneratorTimelineState(string timelineKey, RandomSequence lastChangeIdBeforeUpdate, int lastEntityIdBeforeUpdate,
            Change[] changes, Dictionary<int, object> entityKeysByEntityId)
        {
            TimelineKey = timelineKey;
            LastChangeIdBeforeUpdate = lastChangeIdBeforeUpdate;
            LastEntityIdBeforeUpdate = lastEntityIdBeforeUpdate;
            Changes = changes;
            EntityKeyByEntityId = entityKeysByEntityId;
        }
    }
}
