using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// One entry of a change log. NewValues always holds all the entity's fields, also on a
    /// delete; an update's OldValues holds only the fields it replaced.
    /// </summary>
    public class Change
    {
        public RandomSequence ChangeId { get; }

        public ChangeType ChangeType { get; }

        public string EntityType { get; }

        public int EntityId { get; }

        public EntityValues OldValues { get; }

        public EntityValues NewValues { get; }

        public bool IsPrivate { get; }

        public DateTime CreatedUtcTime { get; }

        public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues oldValues,
            EntityValues newValues, bool isPrivate, DateTime createdUtcTime)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            OldValues = oldValues;
            NewValues = newValues;
            IsPrivate = isPrivate;
            CreatedUtcTime = createdUtcTime;
        }

        public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues newValues)
        {
            return new Change(changeId, ChangeType.Create, entityType, entityId, null, newValues, false, Clock.DateTimeUtcNow());
        }

        /// <summary>
        /// OldValues gets every current field that the new values change or drop. For example,
        /// {a:1,b:2} updated to {a:1,b:3,c:4} gives old {b:2}. The added c is not listed.
        /// </summary>
        public Change CreateUpdate(RandomSequence changeId, EntityValues newValues)
        {
            var oldValues = NewValues.Where(kv => !newValues.ContainsKey(kv.Key) || !EntityValues.ValuesEqual(kv.Value, newValues[kv.Key]));
            return new Change(changeId, ChangeType.Update, EntityType, EntityId, new EntityValues(oldValues), newValues, false, Clock.DateTimeUtcNow());
        }

        /// <summary>
        /// Null when the new values change nothing; the id is drawn only when a change is made.
        /// </summary>
        public Change CreateUpdate(Func<RandomSequence> nextChangeId, EntityValues newValues)
        {
            // Unchanged means the same number of fields, each present and equal, so dropping a
            // field also counts as a change.
            var unchanged = newValues.Count == NewValues.Count && newValues.All(kv => NewValues.ContainsKey(kv.Key) && EntityValues.ValuesEqual(NewValues[kv.Key], kv.Value));
            return unchanged ? null : CreateUpdate(nextChangeId(), newValues);
        }

        /// <summary>
        /// Keeps the last field values as NewValues, so the deleted entity's fields stay readable
        /// from the change.
        /// </summary>
        public Change CreateDelete(RandomSequence changeId)
        {
            return new Change(changeId, ChangeType.Delete, EntityType, EntityId, null, NewValues, false, Clock.DateTimeUtcNow());
        }
    }
}
