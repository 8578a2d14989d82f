using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// One timeline while a batch's commands become changes: the new changes, the ids they take,
    /// and the last known change of each activity and group touched.
    /// </summary>
    public class LocalStoreProcessingTimelineState
    {
        private readonly List<Change> _changes = new List<Change>();
        private readonly Dictionary<int, object> _entityKeysByEntityId = new Dictionary<int, object>();
        private readonly Dictionary<int, Change> _lastChangesByActivityId = new Dictionary<int, Change>();
        private readonly Dictionary<string, Change> _groupChangesByGroupKey = new Dictionary<string, Change>();
        private RandomSequence _lastChangeId;
        private int _lastEntityId;

        public string TimelineKey { get; }

        public ChangeLogSchema TimelineSchema { get; }

        public RandomSequence LastChangeIdBeforeUpdate { get; }

        public int LastEntityIdBeforeUpdate { get; }

        public bool ContainsChanges => _changes.Count > 0;

        public LocalStoreProcessingTimelineState(Timeline timeline)
        {
            TimelineKey = timeline.TimelineKey;
            TimelineSchema = timeline.Schema;
            LastChangeIdBeforeUpdate = _lastChangeId = timeline.GetLastChangeId();
            LastEntityIdBeforeUpdate = _lastEntityId = timeline.LastEntityId;
        }

        public Change[] GetChanges()
        {
            return _changes.ToArray();
        }

        public Dictionary<int, object> GetEntityKeysByEntityIds()
        {
            return new Dictionary<int, object>(_entityKeysByEntityId);
        }

        /// <summary>
        /// Null when the entity was neither changed nor looked up here.
        /// </summary>
        public object GetEntityKeyByEntityId(int entityId)
        {
            return _entityKeysByEntityId.GetValueOrDefault(entityId);
        }

        /// <summary>
        /// The last change of each activity touched, oldest first.
        /// </summary>
        public IEnumerable<Change> GetLastActivityChanges()
        {
            return _lastChangesByActivityId.Values.OrderBy(c => c.ChangeId.Sequence).ToArray();
        }

        public Change GetLastChangeByActivityId(int activityId)
        {
            return _lastChangesByActivityId.GetValueOrDefault(activityId);
        }

        public void SetLastChangeByActivityId(int activityId, Change change)
        {
            _lastChangesByActivityId[activityId] = change;
        }

        /// <summary>
        /// True also when the group is known to be missing (a stored null).
        /// </summary>
        public bool TryGetGroupChangeByGroupKey(string groupKey, out Change groupChange)
        {
            return _groupChangesByGroupKey.TryGetValue(groupKey, out groupChange);
        }

        public void SetGroupChange(string groupKey, Change groupChange)
        {
            _groupChangesByGroupKey[groupKey] = groupChange;
            if (groupChange != null)
            {
                _entityKeysByEntityId[groupChange.EntityId] = groupKey;
            }
        }

        public RandomSequence UpdateLastChangeId()
        {
            _lastChangeId = _lastChangeId?.Next() ?? RandomSequence.Create(1);
            return _lastChangeId;
        }

        public int UpdateLastEntityId()
        {
            return ++_lastEntityId;
        }

        /// <summary>
        /// The entity key is the activity's Guid or the group's key.
        /// </summary>
        public void AddChange(Change change, object entityKey)
        {
            _changes.Add(change);
            _entityKeysByEntityId[change.EntityId] = entityKey;
            if (change.EntityType == EntityTypes.Group)
            {
                _groupChangesByGroupKey[(string)entityKey] = change;
            }
            else
            {
                _lastChangesByActivityId[change.EntityId] = change;
            }
        }
    }
}
