/*
 * Turns tracker commands that create, delete or update activities into change-log changes for the
 * applications, documents and computer-usage timelines. It keeps three in-memory maps across
 * batches: timeline keys by type, recently written activities per timeline, and each timeline as
 * last committed. A batch runs LockAndGetTimelinesForUpdateAsync first, which resolves and locks
 * the timelines. CreateChangesByTimelineKeyAsync then reads back changes stored since the cached
 * timeline, applies the commands in order against per-timeline processing state, and returns the
 * states that hold changes. After those changes are stored, CommitTimelineState records the
 * timeline and its written activities; InvalidateCache clears the maps so the next lock call
 * reloads them.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentTracking;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.DocumentTracking;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    /// <summary>
    /// One instance carries state between batches in the maps below, so the lock, create and commit
    /// calls of a batch have to reach the same instance.
    /// </summary>
    public class LocalStoreChangeGenerator
    {
        /// <summary>
        /// Schema type names of the tracked timelines; stateByTimelineType and
        /// _timelineKeyByTimelineType are keyed by these same names.
        /// </summary>
        private const string ApplicationsTimelineType = "CyveTor/Applications";
        private const string DocumentsTimelineType = "CyveTor/Documents";
        private const string ComputerUsageTimelineType = "CyveTor/ComputerUsage";
        /// <summary>
        /// Group key on the computer-usage timeline whose activities are created with the boolean
        /// argument of CreateActivityChange set to true; other computer-usage groups get false.
        /// </summary>
        private const string ActiveGroupKey = "CyveTor/Active";

        private readonly ITimelineService _timelineService;
        private readonly LocalStoreChangeFactory _changeFactory;
        private readonly TimelineLockService _timelineLockService;
        private readonly TrackerTimelineService _trackerTimelineService;
        /// <summary>
        /// Filled once by EnsureTimelinesExistAsync; an empty map means the timelines are not
        /// loaded yet, which is how InvalidateCache forces a reload.
        /// </summary>
        private readonly Dictionary<string, string> _timelineKeyByTimelineType = new Dictionary<string, string>();
        /// <summary>
        /// Folder keys, compared ignoring case, mapped to the folder id passed when a document
        /// group is created.
        /// </summary>
        private readonly Dictionary<string, int> FolderIdsByFolderKeys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            {DocumentTypes.WebSite, 2},
            {DocumentTypes.File, 3}
        };

        /// <summary>
        /// Capacity given to each timeline's LruCache of activities.
        /// </summary>
        private const int MaxActivityCacheSize = 100;
        /// <summary>
        /// Schemas in the order the tracker timeline service returned the timelines, so index i
        /// pairs with timelines[i] during setup; empty until loaded.
        /// </summary>
        private ChangeLogSchema[] _trackedSchemas = new ChangeLogSchema[0];
        /// <summary>
        /// Keyed by timeline key, then by activity key; each value holds the last stored change of
        /// that activity together with its group key.
        /// </summary>
        private readonly Dictionary<string, LruCache<Guid, CachedActivity>> _activityCache = new Dictionary<string, LruCache<Guid, CachedActivity>>();
        /// <summary>
        /// Each timeline as it was at the last commit; its last change id is compared with the
        /// locked timeline's to detect changes stored since.
        /// </summary>
        private readonly Dictionary<string, Timeline> _timelineCache = new Dictionary<string, Timeline>();

        public LocalStoreChangeGenerator(ITimelineService timelineService, LocalStoreChangeFactory changeFactory, TimelineLockService timelineLockService,
            TrackerTimelineService trackerTimelineService)
        {
            _timelineService = timelineService;
            _changeFactory = changeFactory;
            _timelineLockService = timelineLockService;
            _trackerTimelineService = trackerTimelineService;
        }

        /// <summary>
        /// The caller owns the returned lock, and the timelines it holds are what
        /// CreateChangesByTimelineKeyAsync expects.
        /// </summary>
        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(CancellationToken cancellationToken)
        {
            await EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
            // Locks every tracked timeline at once, waiting up to 5 seconds.
            return await _timelineLockService.LockAndGetTimelinesForUpdateAsync(_timelineKeyByTimelineType.Values.ToArray(), TimeSpan.FromSeconds(5),
                cancellationToken).ConfigureAwait(false);
        }

        private async Task EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            // Loads only on the first call or after InvalidateCache cleared the map.
            if (_timelineKeyByTimelineType.Count == 0)
            {
                var timelines = await _trackerTimelineService.EnsureTimelinesExistAsync(cancellationToken).ConfigureAwait(false);
                _trackedSchemas = timelines.Select(t => t.Schema).ToArray();
                for (var i = 0; i < _trackedSchemas.Length; i++)
                {
                    var timelineKey = timelines[i].TimelineKey;
                    // Dictionary.Add throws on a duplicate key, so two timelines with the same
                    // schema type name fail here; the activity cache is cleared together with this
                    // map, so its Add does not collide on reload.
                    _timelineKeyByTimelineType.Add(_trackedSchemas[i].Type.Name, timelineKey);
                    _activityCache.Add(timelineKey, new LruCache<Guid, CachedActivity>(MaxActivityCacheSize));
                }
            }
        }

        /// <summary>
        /// Create commands choose timelines from each activity's own details, while delete and
        /// update commands touch only the timelines picked from timelineCommandType: TimeTracker
        /// gives applications and documents, any other value gives computer usage.
        /// </summary>
        public async Task<LocalStoreChangeGeneratorTimelineState[]> CreateChangesByTimelineKeyAsync(Timeline[] timelines,
            TimelineCommandType timelineCommandType, IEnumerable<object> commands, CancellationToken cancellationToken)
        {
            var timelineTypes = timelineCommandType == TimelineCommandType.TimeTracker
                ? new[] {ApplicationsTimelineType, DocumentsTimelineType}
                : new[] {ComputerUsageTimelineType};

            var stateByTimelineType = new Dictionary<string, LocalStoreProcessingTimelineState>();
            // For each tracked schema, picks the single timeline with the matching key; Single
            // throws if the array lacks a tracked timeline or holds it twice.
            var trackedTimelines = _trackedSchemas.Select(s => _timelineKeyByTimelineType[s.Type.Name]).Select(k => timelines.Single(t => t.TimelineKey == k)).ToArray();
            foreach (var timeline in trackedTimelines)
            {
                var timelineState = new LocalStoreProcessingTimelineState(timeline);
                stateByTimelineType.Add(timeline.Schema.Type.Name, timelineState);
                // No cached timeline (first batch, or after InvalidateCache) means nothing to read
                // back; the refresh runs only when something was stored after the last commit.
                var cachedTimeline = _timelineCache.GetValueOrDefault(timeline.TimelineKey);
                if (cachedTimeline != null && !Equals(timeline.GetLastChangeId(), cachedTimeline.GetLastChangeId()))
                {
                    await RefreshTimelineCacheAsync(cachedTimeline, timeline, timelineState, cancellationToken).ConfigureAwait(false);
                }
            }

            // Commands run in order against the shared states, so each one sees the changes and
            // groups added by earlier commands of the same batch.
            foreach (var command in commands)
            {
                await ProcessCommandAsync(command, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false);
            }
            
            foreach (var timeline in trackedTimelines)
            {
                var timelineState = stateByTimelineType[timeline.Schema.Type.Name];
                var activityCache = _activityCache[timeline.TimelineKey];
                // After all commands are processed, cached activities whose newer changes were read
                // back from storage are brought up to date. This batch's own changes enter the cache
                // only in CommitTimelineState, once stored, so a retried batch regenerates them from
                // the stored state.
                var cachedActivitiesById = activityCache.GetAll().ToDictionary(kv => kv.Value.Change.EntityId);
                // This batch's changes are excluded below, leaving only the changes read back by
                // RefreshTimelineCacheAsync.
                var ownChanges = new HashSet<Change>(timelineState.GetChanges());
                timelineState.GetLastActivityChanges().Where(c => cachedActivitiesById.ContainsKey(c.EntityId) && !ownChanges.Contains(c)).Each(c =>
                {
                    var cachedActivity = cachedActivitiesById[c.EntityId];
                    if (c.ChangeType == ChangeType.Delete)
                    {
                        activityCache.Remove(cachedActivity.Key);
                    }
                    else
                    {
                        // Turns the change's group id back into a group key through the state's
                        // entity-key map; when the id is not known there, the cached activity
                        // keeps its previous group key.
                        var groupKey = (string)timelineState.GetEntityKeyByEntityId(c.NewValues.GetValue<int>("groupId")) ?? cachedActivity.Value.GroupKey;
                        activityCache[cachedActivity.Key] = new CachedActivity(c, groupKey);
                    }
                });
            }

            // Only timelines that received changes are returned; each carries the last change id
            // and entity id from before this batch plus the new changes and their entity keys.
            return stateByTimelineType.Values.Where(s => s.ContainsChanges).Select(s =>
                new LocalStoreChangeGeneratorTimelineState(s.TimelineKey, s.LastChangeIdBeforeUpdate, s.LastEntityIdBeforeUpdate, s.GetChanges(),
                    s.GetEntityKeysByEntityIds())).ToArray();
        }

        /// <summary>
        /// Reads stored changes after the cached timeline's position in pages of up to 1000,
        /// recording in timelineState the newest change of each relevant activity and the group
        /// changes by key.
        /// </summary>
        private async Task RefreshTimelineCacheAsync(Timeline cachedTimeline, Timeline timeline, LocalStoreProcessingTimelineState timelineState,
            CancellationToken cancellationToken)
        {
            // Nothing to read when both timelines end at the same change.
            if (Equals(cachedTimeline.GetLastChangeId(), timeline.GetLastChangeId()))
            {
                return;
            }

            // When both private change logs continue from the same non-null point, reading starts
            // from the cached public log's ContinuesFrom; otherwise it starts after the cached
            // timeline's last change.
            var lastChangeId = cachedTimeline.PrivateChangeLog?.ContinuesFrom != null &&
                               cachedTimeline.PrivateChangeLog.ContinuesFrom.Equals(timeline.PrivateChangeLog?.ContinuesFrom)
                ? cachedTimeline.PublicChangeLog.ContinuesFrom
                : cachedTimeline.GetLastChangeId();

            var activityCache = _activityCache[timeline.TimelineKey];

            // Time intervals of the cached activities keyed by entity id; they decide which stored
            // activity changes matter. ToDictionary throws if two cached entries share an entity
            // id.
            var cachedActivitiesById = activityCache.GetAll()
                .ToDictionary(kv => kv.Value.Change.EntityId, kv => kv.Value.Change.NewValues.GetActivityTimeInterval());

            // Stops on an empty page or when a page ends at the timeline's last change id returned
            // with it.
            while (true)
            {
                var changes = await _timelineService.GetNewChangesAsync(timeline.TimelineKey, lastChangeId, 1000, cancellationToken).ConfigureAwait(false);
                if (!changes.Changes.Any())
                {
                    break;
                }

                // Reversing and taking the first change of each entity group keeps only the newest
                // change per activity in the page; for example, changes 5, 6 and 7 for entity 10
                // leave just 7. A change is kept if its activity is cached or its interval meets
                // the local times of any cached activity, and later pages are set after earlier
                // ones.
                changes.Changes.Reverse().Where(c => c.EntityType == EntityTypes.Activity).GroupBy(c => c.EntityId).Select(g => g.First())
                    .Select(c => new {Change = c, TimeInterval = c.NewValues.GetActivityTimeInterval()})
                    .Where(x => cachedActivitiesById.ContainsKey(x.Change.EntityId) || cachedActivitiesById.Values.Any(ca => ca.LocalTimesIntersectWith(x.TimeInterval)))
                    .Each(x => { timelineState.SetLastChangeByActivityId(x.Change.EntityId, x.Change); });

                // Group changes are applied in page order: a create sets its key, an update that
                // changed the key clears the old key before setting the new one, and a delete
                // clears the key taken from NewValues.
                changes.Changes.Where(c => c.EntityType == EntityTypes.Group).Each(c =>
                {
                    if (c.ChangeType == ChangeType.Create)
                    {
                        timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
                    } else if (c.ChangeType == ChangeType.Update && c.OldValues.ContainsKey("key"))
                    {
                        timelineState.SetGroupChange(c.OldValues.GetValue<string>("key"), null);
                        timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), c);
                    } else if (c.ChangeType == ChangeType.Delete)
                    {
                        timelineState.SetGroupChange(c.NewValues.GetValue<string>("key"), null);
                    }
                });

                // The next page starts after the last change of this one.
                lastChangeId = changes.Changes.Last().ChangeId;
                if (Equals(lastChangeId, changes.Timeline.GetLastChangeId()))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Call only after the returned changes are stored: the timeline becomes the new baseline
        /// for the refresh check, and each written activity enters the cache or, when deleted,
        /// leaves it.
        /// </summary>
        public void CommitTimelineState(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            _timelineCache[timeline.TimelineKey] = timeline;
            var activityCache = _activityCache[timeline.TimelineKey];
            foreach (var change in timelineState.Changes.Where(c => c.EntityType == EntityTypes.Activity))
            {
                // Both the activity's entity id and its group id must be present in
                // EntityKeyByEntityId for the casts below to succeed.
                var activityKey = (Guid)timelineState.EntityKeyByEntityId[change.EntityId];
                switch (change.ChangeType)
                {
                    case ChangeType.Create:
                    case ChangeType.Update:
                        var groupKey = (string)timelineState.EntityKeyByEntityId[change.NewValues.GetValue<int>("groupId")];
                        activityCache[activityKey] = new CachedActivity(change, groupKey);
                        break;
                    case ChangeType.Delete:
                        activityCache.Remove(activityKey);
                        break;
                    default:
                        // Activity changes of any other type are rejected.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Each handler receives the command through an as-cast and returns false when it is null,
        /// so the next handler is tried; a command of none of the three types falls through to the
        /// update handler and changes nothing.
        /// </summary>
        private async Task ProcessCommandAsync(object command, string[] timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (await ProcessCreateActivityEventAsync(command as CreateActivity, stateByTimelineType, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            if (await ProcessDeleteActivityEventAsync(command as DeleteActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false))
            {
                return;
            }

            await ProcessUpdateActivityTimeAsync(command as UpdateActivity, timelineTypes, stateByTimelineType, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates one activity per timeline detail of the command; applications come first so the
        /// application activity's entity id can be passed as parent of the documents activity.
        /// </summary>
        private async Task<bool> ProcessCreateActivityEventAsync(CreateActivity createActivity, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (createActivity == null)
            {
                return false;
            }
            Change applicationChange = null;
            foreach (var activityTimelineDetails in createActivity.Activity.TimelineDetails.OrderBy(t => t.TimelineType == ApplicationsTimelineType ? 0 : 1))
            {
                // Creating or updating the group first lets the lookup below find a group that is
                // new in this batch.
                await CreateGroupIfNotExistsAsync(activityTimelineDetails.Group, stateByTimelineType, cancellationToken).ConfigureAwait(false);
                var timelineState = stateByTimelineType[activityTimelineDetails.TimelineType];
                // The group must exist in this batch's state or in storage; otherwise the command
                // fails.
                var groupChange = await GetGroupChangeAsync(timelineState, activityTimelineDetails.GroupKey, cancellationToken).ConfigureAwait(false) ??
                                  throw new Exception($"Unknown group. TimelineKey: {timelineState.TimelineKey}; GroupKey: {activityTimelineDetails.GroupKey}");

                // Change and entity ids are drawn from the state; the parent id is set only on the
                // documents timeline and only when an applications detail came before it, and the
                // boolean is true on all timelines except computer usage, where it is true only
                // for the active group.
                var change = _changeFactory.CreateActivityChange(timelineState.TimelineSchema, timelineState.UpdateLastChangeId(), timelineState.UpdateLastEntityId(),
                    activityTimelineDetails.TimelineType == DocumentsTimelineType && applicationChange != null ? applicationChange.EntityId : (int?)null,
                    activityTimelineDetails.Name,
                    groupChange.EntityId, (activityTimelineDetails.TimelineType != ComputerUsageTimelineType) || (activityTimelineDetails.GroupKey == ActiveGroupKey),
                    createActivity.Activity.StartTime, createActivity.Activity.EndTime);
                if (activityTimelineDetails.TimelineType == ApplicationsTimelineType)
                {
                    applicationChange = change;
                }
                // The change is registered under the activity key so CommitTimelineState can cache
                // it under that key.
                timelineState.AddChange(change, createActivity.Activity.Key);
            }

            return true;
        }

        /// <summary>
        /// Computer-usage groups cannot be created here; reaching that branch throws, while an
        /// already known group only goes through UpdateGroupIfChanged.
        /// </summary>
        private async Task CreateGroupIfNotExistsAsync(TimelineGroup group, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (group == null)
            {
                return;
            }

            var timelineState = stateByTimelineType[group.TimelineType];
            var existingGroupChange = await GetGroupChangeAsync(timelineState, group.Key, cancellationToken).ConfigureAwait(false);
            if (existingGroupChange != null)
            {
                UpdateGroupIfChanged(existingGroupChange, group, timelineState);
                return;
            }

            Change change;
            if (group.TimelineType == ApplicationsTimelineType)
            {
                change = _changeFactory.CreateApplicationGroupChange(timelineState.TimelineSchema, timelineState.UpdateLastChangeId(),
                        timelineState.UpdateLastEntityId(), group.Name, group.Color.ToRgbString(), null, group.Icon16, group.Icon32, null,
                    group.Key, group.FileName, group.Company, group.FullPath, group.Description);
            } 
            else if (group.TimelineType == DocumentsTimelineType)
            {
                // With no group type there is no folder key and the folder id stays null.
                var folderKey = group.GroupType == null ? null : DocumentFolderKeyMapper.Get(group.GroupType);
                var folderId = folderKey == null ? (int?) null : FolderIdsByFolderKeys.GetValueOrDefault(folderKey);
                change = _changeFactory.CreateDocumentGroupChange(timelineState.UpdateLastChangeId(),
                    timelineState.UpdateLastEntityId(), group.Name, group.Color.ToRgbString(), null, group.Icon16, group.Icon32, folderId,
                    group.Key, group.GroupType, group.FullPath);
            }
            else
            {
                throw new InvalidOperationException($"Unknown timeline type: {group.TimelineType}");
            }
            timelineState.AddChange(change, group.Key);
        }

        /// <summary>
        /// Only application groups are compared; the update is emitted only when newValues no
        /// longer refers to the same instance as the stored values, that is, after at least one
        /// replacement below.
        /// </summary>
        private void UpdateGroupIfChanged(Change existingGroupChange, TimelineGroup group, LocalStoreProcessingTimelineState timelineState)
        {
            var newValues = existingGroupChange.NewValues;
            var currentValues = newValues;
            if (group.TimelineType == ApplicationsTimelineType)
            {
                // A new, non-null 16-pixel icon that differs from the stored one replaces color
                // and both icons together.
                if (group.Icon16 != null && !group.Icon16.IsEqualTo(currentValues.GetValueOrDefault("icon16", (byte[])null)))
                {
                    newValues = newValues.AddOrReplaceWith(EntityValues.CreateNonNullValues(
                        new KeyValuePair<string, object>("color", group.Color.ToRgbString()),
                        new KeyValuePair<string, object>("icon16", group.Icon16),
                        new KeyValuePair<string, object>("icon32", group.Icon32)));
                }

                // Names are compared as strings, so a change in case alone counts as a change.
                if (currentValues.GetValueOrDefault<string>("name") != group.Name)
                {
                    newValues = newValues.AddOrReplaceWith(EntityValues.CreateNonNullValues(
                        new KeyValuePair<string, object>("name", group.Name)));
                }
            }

            if (!ReferenceEquals(newValues, currentValues))
            {
                var groupUpdate = existingGroupChange.CreateUpdate(timelineState.UpdateLastChangeId(), newValues);
                timelineState.AddChange(groupUpdate, group.Key);
            }
        }

        /// <summary>
        /// For each timeline of the command type, fetches the cached activity's last stored change
        /// and emits a delete based on it. Activities not in the cache, and those whose stored
        /// change is already a delete, produce nothing, yet the command still counts as handled.
        /// </summary>
        private async Task<bool> ProcessDeleteActivityEventAsync(DeleteActivity deleteActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (deleteActivity == null)
            {
                return false;
            }
            
            foreach (var timelineType in timelineTypes)
            {
                var timelineState = stateByTimelineType[timelineType];

                var lastChangeId = (_activityCache[timelineState.TimelineKey].GetValueOrDefault(deleteActivity.ActivityKey))?.Change.ChangeId;
                if (lastChangeId != null)
                {
                    var changes = await _timelineService.GetChangesAsync(timelineState.TimelineKey, new[] {lastChangeId}, cancellationToken).ConfigureAwait(false);
                    var lastChange = changes.Changes.FirstOrDefault(c => c.ChangeType != ChangeType.Delete);
                    if (lastChange != null)
                    {
                        var deleteChange = lastChange.CreateDelete(timelineState.UpdateLastChangeId());
                        timelineState.AddChange(deleteChange, deleteActivity.ActivityKey);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves a cached activity's start and/or end. The base change is the cached one when
        /// nothing newer was read back; otherwise the newer stored change if it matches the cached
        /// one, else the newest matching change found among those read back.
        /// </summary>
        private async Task<bool> ProcessUpdateActivityTimeAsync(UpdateActivity updateActivity, IEnumerable<string> timelineTypes, Dictionary<string, LocalStoreProcessingTimelineState> stateByTimelineType, CancellationToken cancellationToken)
        {
            if (updateActivity == null)
            {
                return false;
            }

            // An update with neither time set is handled without producing any change.
            if (updateActivity.StartTime == null && updateActivity.EndTime == null)
            {
                return true;
            }

            foreach (var timelineType in timelineTypes)
            {
                var timelineState = stateByTimelineType[timelineType];
                var cachedActivity = _activityCache[timelineState.TimelineKey].GetValueOrDefault(updateActivity.ActivityKey);
                // Interval of the cached change, used as the start and end that a stored change
                // must match below.
                var timeInterval = cachedActivity?.Change.NewValues.GetActivityTimeInterval();
                if (cachedActivity == null)
                {
                    continue;
                }

                var lastChange = timelineState.GetLastChangeByActivityId(cachedActivity.Change.EntityId);
                var groupChange = await GetGroupChangeAsync(timelineState, cachedActivity.GroupKey, cancellationToken).ConfigureAwait(false) ??
                                  throw new InvalidOperationException($"Group not found for key '{cachedActivity.GroupKey}'.");
                var existingActivityChange = lastChange == null
                    ? cachedActivity.Change
                    : AreChangeActivitiesEqual(cachedActivity.Change, lastChange, groupChange.EntityId, timeInterval.Start, timeInterval.End)
                        ? lastChange
                        : FindActivityChange(timelineState.GetLastActivityChanges(), cachedActivity.Change, groupChange.EntityId, timeInterval.Start, timeInterval.End);
                if (existingActivityChange != null)
                {
                    var existingTimeInterval = ActivityTimeInterval.Get(existingActivityChange.NewValues);
                    // When the matched change is a delete, only a pure end extension past its end
                    // is kept, as a new activity covering the gap; any other update is dropped.
                    if (existingActivityChange.ChangeType == ChangeType.Delete)
                    {
                        // Example: a deleted activity 09:00–09:10 and an update with EndTime 09:15
                        // and no StartTime produce a new activity 09:10–09:15.
                        if (updateActivity.StartTime == null && updateActivity.EndTime != null && updateActivity.EndTime > existingTimeInterval.End)
                        {
                            var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(existingTimeInterval.End, updateActivity.EndTime.Value);
                            if (newTimeInterval == null)
                            {
                                throw new InvalidOperationException($"Invalid time interval: " + 
                                    $"({existingTimeInterval.Start} - {existingTimeInterval.End}), " + 
                                    $"({updateActivity.StartTime} - {updateActivity.EndTime})");
                            }
                            var newValues = new EntityValues(newTimeInterval.CreateFieldValue());
                            // The new activity gets a fresh entity id and copies the matched
                            // change's values with only the time interval replaced.
                            var newChange = Change.CreateNew(timelineState.UpdateLastChangeId(), EntityTypes.Activity, timelineState.UpdateLastEntityId(), existingActivityChange.NewValues.AddOrReplaceWith(newValues));
                            timelineState.AddChange(newChange, updateActivity.ActivityKey);
                        }
                    }
                    else
                    {
                        // A missing start or end keeps the existing value; for example, existing
                        // 09:00–09:10 with EndTime 09:15 becomes 09:00–09:15, and an interval the
                        // factory rejects throws.
                        var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(updateActivity.StartTime ?? existingTimeInterval.Start, updateActivity.EndTime ?? existingTimeInterval.End);
                        if (newTimeInterval == null)
                        {
                            throw new InvalidOperationException($"Invalid time interval: " +
                                $"({existingTimeInterval.Start} - {existingTimeInterval.End}), " +
                                $"({updateActivity.StartTime} - {updateActivity.EndTime})");
                        }
                        var newValues = new EntityValues(newTimeInterval.CreateFieldValue());
                        // The id generator is passed as a method rather than called; a null result
                        // means no update is added.
                        var changeUpdate = existingActivityChange.CreateUpdate(timelineState.UpdateLastChangeId, existingActivityChange.NewValues.AddOrReplaceWith(newValues));
                        if (changeUpdate != null)
                        {
                            timelineState.AddChange(changeUpdate, updateActivity.ActivityKey);
                        }
                    }
                }
                else
                {
                    // No stored change matches the cached activity exactly; only a pure end
                    // extension past the cached end is handled, anything else is ignored.
                    if (updateActivity.StartTime == null && updateActivity.EndTime != null && updateActivity.EndTime > timeInterval.End)
                    {
                        if (lastChange == null)
                        {
                            // Searches again matching only the cached end, so a change whose start
                            // was moved can still be found.
                            lastChange = FindActivityChange(timelineState.GetLastActivityChanges(), cachedActivity.Change, groupChange.EntityId, null, timeInterval.End);
                        }
                        var existingLastTimeInterval = lastChange?.NewValues.GetActivityTimeInterval();
                        // With no match, a deleted match, or a match that now ends earlier, the
                        // gap is covered by a new activity; for example, cached 09:00–09:10,
                        // stored match ending 09:05, update to 09:15 gives 09:10–09:15.
                        if (lastChange == null || lastChange.ChangeType == ChangeType.Delete || existingLastTimeInterval.EndLocal < timeInterval.EndLocal)
                        {
                            var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(timeInterval.End, updateActivity.EndTime.Value);
                            if (newTimeInterval == null)
                            {
                                throw new InvalidOperationException($"Invalid time interval: " +
                                    $"({timeInterval.Start} - {timeInterval.End}), " +
                                    $"({updateActivity.StartTime} - {updateActivity.EndTime})");
                            }
                            var newValues = new EntityValues(newTimeInterval.CreateFieldValue());
                            var newChange = Change.CreateNew(timelineState.UpdateLastChangeId(), EntityTypes.Activity, timelineState.UpdateLastEntityId(), cachedActivity.Change.NewValues.AddOrReplaceWith(newValues));
                            timelineState.AddChange(newChange, updateActivity.ActivityKey);
                        }
                        else if (existingLastTimeInterval.EndLocal.Equals(timeInterval.EndLocal))
                        {
                            var newTimeInterval = ActivityTimeInterval.CreateValidOrNull(existingLastTimeInterval.Start, updateActivity.EndTime.Value);
                            if (newTimeInterval == null)
                            {
                                throw new InvalidOperationException($"Invalid time interval: " +
                                    $"({timeInterval.Start} - {timeInterval.End}), " +
                                    $"({existingLastTimeInterval.Start} - {existingLastTimeInterval.End})");
                            }
                            var newValues = new EntityValues(newTimeInterval.CreateFieldValue());
                            var changeUpdate = lastChange.CreateUpdate(timelineState.UpdateLastChangeId,
                                lastChange.NewValues.AddOrReplaceWith(newValues));
                            if (changeUpdate != null)
                            {
                                timelineState.AddChange(changeUpdate, updateActivity.ActivityKey);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Searches newest first, so the latest matching change is returned, or null if none
        /// matches.
        /// </summary>
        private Change FindActivityChange(IEnumerable<Change> changes, Change cachedChange, int groupId, DateTimeOffset? start, DateTimeOffset? end) =>
            changes.Reverse()
                .FirstOrDefault(c => c.EntityType == EntityTypes.Activity &&
                                     AreChangeActivitiesEqual(cachedChange, c, groupId, start, end));

        
        /// <summary>
        /// Two activity changes match when the optional start and end equal the given ones, the
        /// group id equals groupId, both hold the same number of values, and every other value
        /// except the time interval and group id equals the old change's; a key missing from the
        /// old change fails the match.
        /// </summary>
        private bool AreChangeActivitiesEqual(Change oldChange, Change change, int groupId, DateTimeOffset? start, DateTimeOffset? end) =>
            (start == null || change.NewValues.GetActivityTimeInterval().Start == start) &&
            (end == null || change.NewValues.GetActivityTimeInterval().End == end) &&
            (change.NewValues.GetValue<int>("groupId") == groupId && change.NewValues.Count == oldChange.NewValues.Count &&
                change.NewValues.All(kv => kv.Key == ActivityTimeInterval.FieldName || kv.Key == "groupId" || 
                    (oldChange.NewValues.ContainsKey(kv.Key) && EntityValues.ValuesEqual(oldChange.NewValues[kv.Key], kv.Value))));

        /// <summary>
        /// Checks the batch state first and asks storage only on a miss; the result, which may be
        /// null, is then stored in the state through SetGroupChange.
        /// </summary>
        private async Task<Change> GetGroupChangeAsync(LocalStoreProcessingTimelineState timelineState, string groupKey, CancellationToken cancellationToken)
        {
            if (!timelineState.TryGetGroupChangeByGroupKey(groupKey, out var groupChange))
            {
                groupChange = await _timelineService.GetLastChangeByEntityKeyAsync(timelineState.TimelineKey, EntityTypes.Group, groupKey, cancellationToken).ConfigureAwait(false);
                timelineState.SetGroupChange(groupKey, groupChange);
            }

            return groupChange;
        }

        /// <summary>
        /// Invalidates in memory cache.
        /// It does not remove data stored in <see cref="IDataStorage"/>
        /// </summary>
        public void InvalidateCache()
        {
            // Clearing the key map makes the next EnsureTimelinesExistAsync reload the timelines,
            // and the activity cache is cleared with it so its entries are added again without
            // collisions.
            _timelineKeyByTimelineType.Clear();
            _activityCache.Clear();
            _timelineCache.Clear();
        }
    }
}
