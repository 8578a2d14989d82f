using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.Diagnostics;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// The timeline database with a TimelineSavedEvent published after every save.
    /// </summary>
    public class TimelineService : ITimelineService
    {
        private readonly ITimelineDatabase _database;
        private readonly IObserver<TimelineSavedEvent> _timelineSavedObserver;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public TimelineService(ITimelineDatabase database, IObserver<TimelineSavedEvent> timelineSavedObserver, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _database = database;
            _timelineSavedObserver = timelineSavedObserver;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        public Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _database.GetTimelineAsync(timelineKey, cancellationToken);
        }

        public Task<IEnumerable<Timeline>> GetTimelinesAsync(CancellationToken cancellationToken)
        {
            return _database.GetTimelinesAsync(cancellationToken);
        }

        public async Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken)
        {
            // The timeline is created before the environments are saved. If a save throws, the
            // timeline exists but no event is published.
            var timeline = await _database.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);
            await _timelineEnvironmentDatabase.SaveAsync(createTimeline.HomeEnvironment, cancellationToken).ConfigureAwait(false);
            await _timelineEnvironmentDatabase.SaveAsync(createTimeline.CurrentEnvironment, cancellationToken).ConfigureAwait(false);
            // A null before marks a creation.
            return Saved(null, timeline);
        }

        public async Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken)
        {
            // Read before deleting so the event can carry the removed timeline.
            var before = await _database.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            await _database.DeleteTimelineAsync(timelineKey, reason, environment, cancellationToken).ConfigureAwait(false);
            // A null after marks a deletion.
            Saved(before, null);
        }

        public async Task<Timeline> AddChangesAsync(Timeline timeline, IEnumerable<Change> changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, bool publishSavedEvent, CancellationToken cancellationToken)
        {
            // The event is published only after both the changes and the environment are written.
            var after = await _database.AddChangesAsync(timeline, changes, propertyUpdates, environment, publishSavedEvent, cancellationToken).ConfigureAwait(false);
            await _timelineEnvironmentDatabase.SaveAsync(environment, cancellationToken).ConfigureAwait(false);
            // With publishSavedEvent false no event is published here. The flag is also passed to
            // the database.
            return publishSavedEvent ? Saved(timeline, after) : after;
        }

        public async Task<Timeline> ImportPublicChangesAsync(Timeline timeline, Change[] changes, TimelinePropertyUpdates propertyUpdates,
            SystemEnvironment environment, CancellationToken cancellationToken)
        {
            var after = await _database.ImportPublicChangesAsync(timeline, changes, propertyUpdates, environment, cancellationToken).ConfigureAwait(false);
            await _timelineEnvironmentDatabase.SaveAsync(environment, cancellationToken).ConfigureAwait(false);
            // Unlike AddChangesAsync, an import always publishes the event.
            return Saved(timeline, after);
        }

        public Task<TimelineChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            return _database.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);
        }

        public Task<TimelineChanges> GetNewChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
        {
            return _database.GetNewChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);
        }

        public async Task<TimelineChanges> PrepareAndGetPrivateChangesAsync(Timeline timeline, int maxChangeCount, CancellationToken cancellationToken)
        {
            var result = await _database.PrepareAndGetPrivateChangesAsync(timeline, maxChangeCount, cancellationToken).ConfigureAwait(false);
            // Renumbering saves the timeline.
            if (!Equals(result.Timeline.Timestamp, timeline.Timestamp))
            {
                Saved(timeline, result.Timeline);
            }

            return result;
        }

        public Task<TimelineChanges> GetChangesAsync(string timelineKey, RandomSequence[] changeIds, CancellationToken cancellationToken)
        {
            return _database.GetChangesAsync(timelineKey, changeIds, cancellationToken);
        }

        public Task<Change> GetLastChangeByEntityKeyAsync(string timelineKey, string entityType, string entityKey, CancellationToken cancellationToken)
        {
            return _database.GetLastChangeByEntityKeyAsync(timelineKey, entityType, entityKey, cancellationToken);
        }

        public Task ChangeTimelineToMasterAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return ChangeAsync(timelineKey, () => _database.ChangeTimelineToMasterAsync(timelineKey, timestamp, cancellationToken), cancellationToken);
        }

        public Task ChangeTimelineToReplicaAsync(string timelineKey, RandomSequence timestamp, CancellationToken cancellationToken)
        {
            return ChangeAsync(timelineKey, () => _database.ChangeTimelineToReplicaAsync(timelineKey, timestamp, cancellationToken), cancellationToken);
        }

        private async Task ChangeAsync(string timelineKey, Func<Task> change, CancellationToken cancellationToken)
        {
            // The change returns nothing, so the timeline is read before it and again after it to
            // build the event.
            var before = await _database.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
            await change().ConfigureAwait(false);
            Saved(before, await _database.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false));
        }

        private Timeline Saved(Timeline before, Timeline after)
        {
            // OnNext runs on the caller's thread. If it throws, the caller sees the exception
            // although the save has already happened.
            _timelineSavedObserver.OnNext(new TimelineSavedEvent(before, after));
            return after;
        }
    }
}
