/*
 * Buffers tracker events in a concurrent queue and, on each flush, turns them into batches of up
 * to 1000 timeline commands, then into per-timeline changes that are written through the timeline
 * service. After each timeline is written, a commit summary is published. Start subscribes to the
 * tracker, FlushAsync drains the queue under an async lock, and StopAsync unsubscribes and runs a
 * final forced flush. A batch whose commit throws partway is kept and finished first on the next
 * flush. The batch records which timelines are done and checks the timeline that was in progress
 * against the store, so its changes are not written a second time.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting.LocalStoreLogging;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using ManicTime.Client.Tracker.TimelineCommandGenerators.Commands;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreTimelineWriter : ILocalStoreWriter
    {
        private readonly IEventTracker _eventTracker;
        private readonly Shared.Storage.Timelines.ITimelineService _timelineService;
        private readonly AggregateTimelineCommandGenerator _commandGenerator;
        private readonly LocalStoreChangeGenerator _changeGenerator;
        private readonly IGlobalAppSettingsSnapshot _appSettingsSnapshot;
        private readonly IDeviceInfoReader _deviceInfoReader;
        /// <summary>
        /// Filled by EnqueueEvent on the tracker's side and drained only inside FlushAsync, so the
        /// concurrent queue is the only hand-off between producer and consumer.
        /// </summary>
        private readonly ConcurrentQueue<TrackerEvent> _unprocessedEvents = new ConcurrentQueue<TrackerEvent>();
        private readonly Subject<TrackerEvent> _receivedEventSubject = new Subject<TrackerEvent>();
        /// <summary>
        /// Emits one LocalStoreCommit per timeline once that timeline's changes have been stored.
        /// </summary>
        private readonly Subject<LocalStoreCommit> _commitSubject = new Subject<LocalStoreCommit>();
        /// <summary>
        /// Serialises flushes, so batch processing and _uncommitedBatch are touched by one flush at
        /// a time.
        /// </summary>
        private readonly AsyncLock _flushLock = new AsyncLock();
        /// <summary>
        /// Started at construction and restarted when a flush empties the queue, so it measures
        /// time since the last completed flush.
        /// </summary>
        private readonly Stopwatch _flushTimer = Stopwatch.StartNew();

        private LocalStoreLog _localStoreLog;
        private IDisposable _eventTrackerSubscription;

        /// <summary>
        /// Non-null only when a commit threw partway; the next flush finishes this batch before
        /// dequeuing new events.
        /// </summary>
        private LocalStoreBatch _uncommitedBatch;

        public LocalStoreTimelineWriter(
            IEventTracker eventTracker,
            Shared.Storage.Timelines.ITimelineService timelineService,
            AggregateTimelineCommandGenerator commandGenerator,
            LocalStoreChangeGenerator changeGenerator,
            IGlobalAppSettingsSnapshot appSettingsSnapshot,
            IDeviceInfoReader deviceInfoReader)
        {
            _eventTracker = eventTracker;
            _timelineService = timelineService;
            _commandGenerator = commandGenerator;
            _changeGenerator = changeGenerator;
            _appSettingsSnapshot = appSettingsSnapshot;
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// A second Start while subscribed does nothing; command state and the change cache are
        /// reset before subscribing so a previous run's state is not reused.
        /// </summary>
        public void Start(bool enableStore)
        {
            if (_eventTrackerSubscription != null)
            {
                return;
            }

            // A size of zero or less leaves _localStoreLog null, which every later log call
            // tolerates through ?.
            var maxLogSize = _appSettingsSnapshot.Get<int>("tracking.localStore.maxLogSize");
            if (maxLogSize > 0)
            {
                _localStoreLog = new LocalStoreLog(
                    Path.Combine(_appSettingsSnapshot.LogsDir(), "ManicTimeLocalStore.log"),
                    _appSettingsSnapshot.TempDir(),
                    maxLogSize,
                    1);
                _localStoreLog.AddStartAsync();
            }

            _commandGenerator.ResetState();
            _changeGenerator.InvalidateCache();
            // With enableStore false the tracker still runs, but events are dropped: nothing is
            // queued or reported to ObserveReceivedEvents, so flushes find an empty queue.
            _eventTrackerSubscription = enableStore
                                            ? _eventTracker.Observe().Subscribe(EnqueueEvent)
                                            : _eventTracker.Observe().Subscribe();
            _eventTracker.Start();
        }

        public IObservable<TrackerEvent> ObserveReceivedEvents()
        {
            return _receivedEventSubject;
        }

        public IObservable<LocalStoreCommit> ObserveCommits()
        {
            return _commitSubject;
        }

        public async Task FlushAsync(TimeSpan minTimeAfterPreviousFlush, CancellationToken cancellationToken)
        {
            try
            {
                _localStoreLog?.AddAsync(LogEntryType.Debug, new FlushStarted());
                using (await _flushLock.LockAsync(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // For example, with a 10 s minimum and 4 s since the last completed flush,
                    // nothing is committed, not even a leftover batch; StopAsync passes
                    // TimeSpan.Zero to force the flush.
                    if (_flushTimer.Elapsed < minTimeAfterPreviousFlush)
                    {
                        return;
                    }

                    if (_uncommitedBatch != null)
                    {
                        await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);
                    }

                    const int eventBatchSize = 1000;
                    TrackerEvent[] eventBatch;
                    // Repeats while batches come back full: 2500 queued events commit as 1000,
                    // 1000 and 500, stopping because 500 is below 1000; with exactly 1000 the next
                    // pass finds the queue empty and exits through the early return.
                    do
                    {
                        // If CommitBatchAsync below throws, the batch just created stays in
                        // _uncommitedBatch for the next flush.
                        _uncommitedBatch = null;
                        cancellationToken.ThrowIfCancellationRequested();

                        eventBatch = RemoveEventsFromUnprocessedQueue(eventBatchSize).ToArray();
                        if (eventBatch.Length == 0)
                        {
                            ApplicationLog.WriteInfo("LocalStoreTimelineWriter: no events to process.");
                            _flushTimer.Restart();
                            return;
                        }

                        _uncommitedBatch = new LocalStoreBatch(eventBatch);
                        _localStoreLog?.AddAsync(LogEntryType.Debug, new EventBatchCreated(_uncommitedBatch.Events));
                        await CommitBatchAsync(_uncommitedBatch, cancellationToken).ConfigureAwait(false);
                        _uncommitedBatch = null;

                    } while (eventBatch.Length >= eventBatchSize);

                    _flushTimer.Restart();
                }
            }
            catch (Exception ex)
            {
                // The failed batch stays in _uncommitedBatch, so the next flush resumes it.
                _localStoreLog?.AddAsync(LogEntryType.Error, ExceptionInfo.Create(ex));
                throw;
            }
            finally
            {
                _localStoreLog?.AddAsync(LogEntryType.Debug, new FlushEnded());
            }
        }

        /// <summary>
        /// Also republishes each queued event to ObserveReceivedEvents subscribers.
        /// </summary>
        private void EnqueueEvent(TrackerEvent @event)
        {
            _unprocessedEvents.Enqueue(@event);
            _receivedEventSubject.OnNext(@event);
        }

        /// <summary>
        /// Can be called repeatedly for the same batch: generated commands, committed timeline keys
        /// and the in-progress timeline state are kept on the batch, so a retry continues where the
        /// previous attempt stopped.
        /// </summary>
        private async Task CommitBatchAsync(LocalStoreBatch batch, CancellationToken cancellationToken)
        {
            if (batch.Events.Length == 0)
            {
                return;
            }

            // Commands are generated once per batch and stored on it, so a retry does not feed the
            // same events to the command generator again.
            if (batch.CommandsByCommandType == null)
            {
                batch.CommandsByCommandType = _commandGenerator.ProcessEvents(batch.Events);

                if (_localStoreLog != null)
                {
                    batch
                        .CommandsByCommandType
                        .OrderBy(kv => kv.Key)
                        .Each(kv => _localStoreLog.AddAsync(LogEntryType.Debug, new CommandBatchCreated(kv.Key, kv.Value)));
                }
            }

            // Timelines stay locked for the whole commit, so their cached states cannot change
            // between generating changes and recording the result.
            using (var timelineLock = await _changeGenerator.LockAndGetTimelinesForUpdateAsync(cancellationToken).ConfigureAwait(false))
            {
                var changesByTimelineKey = new Dictionary<string, LocalStoreChangeGeneratorTimelineState>();
                foreach (var commands in batch.CommandsByCommandType)
                {
                    var changes = await _changeGenerator.CreateChangesByTimelineKeyAsync(timelineLock.Timelines, commands.Key, commands.Value, cancellationToken).ConfigureAwait(false);
                    changesByTimelineKey.AddRange(changes.Select(c => new KeyValuePair<string, LocalStoreChangeGeneratorTimelineState>(c.TimelineKey, c)));
                }

                foreach (var timelineKey in changesByTimelineKey.Keys.Where(key => !batch.CommitedTimelineKeys.Contains(key)).ToArray())
                {
                    // Only the timeline that was mid-commit when a previous attempt threw is
                    // checked in the store. If its last change id is found, the write landed, and
                    // the saved state from that attempt is used for the bookkeeping instead of the
                    // regenerated changes.
                    var commitingInProgress = batch.CommitingChangeGeneratorTimelineState != null && batch.CommitingChangeGeneratorTimelineState.TimelineKey == timelineKey;
                    var alreadyCommited = commitingInProgress && await IsChangeCommitedAsync(timelineKey, batch.CommitingChangeGeneratorTimelineState.LastChangeIdAfterUpdate, cancellationToken).ConfigureAwait(false);
                    var timeline = timelineLock.Timelines.First(t => t.TimelineKey == timelineKey);

                    if (!alreadyCommited)
                    {
                        // Recorded on the batch before writing, so that if the write throws, the
                        // next attempt can check whether it reached the store.
                        batch.CommitingChangeGeneratorTimelineState = changesByTimelineKey[timelineKey];
                        timeline = await CommitChangesAsync(timeline, batch.CommitingChangeGeneratorTimelineState.Changes, cancellationToken).ConfigureAwait(false);
                    }
                    
                    _localStoreLog?.AddAsync(LogEntryType.Debug, new ChangeBatchCommited(batch.CommitingChangeGeneratorTimelineState));
                    // The change generator's cache is updated only after the store write succeeded
                    // or was found already stored.
                    _changeGenerator.CommitTimelineState(timeline, batch.CommitingChangeGeneratorTimelineState);
                    batch.CommitedTimelineKeys.Add(timelineKey);
                    _commitSubject.OnNext(CreateLocalStoreCommit(timeline, batch.CommitingChangeGeneratorTimelineState));
                    // Cleared so a later failure on another timeline is not checked against this
                    // timeline's change id.
                    batch.CommitingChangeGeneratorTimelineState = null;
                }
            }
        }

        /// <summary>
        /// Unsubscribes before flushing, so no new events join the final flush; when already
        /// stopped it returns a completed task.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_eventTrackerSubscription == null)
            {
                return Task.FromResult(true);
            }

            _eventTracker.Stop();
            _eventTrackerSubscription.Dispose();
            _eventTrackerSubscription = null;

            var flushTask = FlushAsync(TimeSpan.Zero, cancellationToken);
            if (_localStoreLog != null)
            {
                // The returned task becomes this continuation, which completes once the flush ends
                // either way; the stop entry is logged even if the flush failed.
                flushTask = flushTask.ContinueWith(
                    t =>
                    {
                        _localStoreLog.AddStopAsync();
                    },
                    cancellationToken);
            }
            return flushTask;
        }

        public void Dispose()
        {
            try
            {
                // Waits at most three seconds; a flush exception surfaces from Wait and is logged
                // by the catch below.
                if (!StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(3)))
                {
                    ApplicationLog.WriteError("Writer did not stop in time.");
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }

        /// <summary>
        /// Example: activity 7 with an update and then a delete appears in removedActivities and,
        /// since its last change is a delete, not in modifiedActivities. Two updates give one
        /// modified entry built from the last change's values. The group key is taken from
        /// EntityKeyByEntityId using the change's groupId.
        /// </summary>
        private LocalStoreCommit CreateLocalStoreCommit(Timeline timeline, LocalStoreChangeGeneratorTimelineState timelineState)
        {
            var timelineType = timeline.Schema.Type.Name;
            var removedActivities = timelineState.Changes.Where(c => c.EntityType == EntityTypes.Activity && c.ChangeType == ChangeType.Delete).Select(c => new LocalStoreActivityKey(timelineType, c.EntityId)).ToArray();
            var modifiedActivities =
                timelineState.Changes
                    .Where(c => c.EntityType == EntityTypes.Activity)
                    .GroupBy(c => c.EntityId)
                    .Select(g => g.Last())
                    .Where(c => c.ChangeType != ChangeType.Delete)
                    .Select(c => new { ActivityId = c.EntityId, TimeInterval = ActivityTimeInterval.Get(c.NewValues), GroupKey = (string)timelineState.EntityKeyByEntityId[c.NewValues.GetValue<int>("groupId")] })
                    .Select(x => new LocalStoreActivity(x.ActivityId, timelineType, x.GroupKey, x.TimeInterval.Start, x.TimeInterval.End))
                    .ToArray();

            return new LocalStoreCommit(removedActivities, modifiedActivities);
        }

        /// <summary>
        /// Asks the service for just this change id; any returned change means the earlier write
        /// was stored.
        /// </summary>
        private async Task<bool> IsChangeCommitedAsync(string timelineKey, ManicTime.Storage.RandomSequence changeId, CancellationToken cancellationToken)
        {
            var timelineChanges = await _timelineService.GetChangesAsync(
                                                            timelineKey,
                                                            new[] { changeId },
                                                            cancellationToken).ConfigureAwait(false);

            return timelineChanges.Changes.Any();
        }

        private async Task<Timeline> CommitChangesAsync(Timeline timeline, IEnumerable<Change> changes, CancellationToken cancellationToken)
        {
            // Device info is fetched by blocking on its task before the write begins.
            var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current, _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).Result);
            await ExecuteTimelineServiceAsync(
                async ct =>
                {
                    // Assigned inside the lambda so the caller gets the timeline returned by
                    // AddChangesAsync, including after a retry.
                    timeline = await _timelineService.AddChangesAsync(
                                                        timeline,
                                                        changes,
                                                        null,
                                                        environment,
                                                        true,
                                                        ct).ConfigureAwait(false);
                },
                cancellationToken);

            // Timeline has changed, return the new one.
            return timeline;
        }

        /// <summary>
        /// Lazy: events are dequeued only as the caller enumerates. FlushAsync calls ToArray, so at
        /// most count events leave the queue per batch.
        /// </summary>
        private IEnumerable<TrackerEvent> RemoveEventsFromUnprocessedQueue(int count)
        {
            var removedCount = 0;
            while (removedCount < count && _unprocessedEvents.TryDequeue(out TrackerEvent @event))
            {
                yield return @event;
                removedCount += 1;
            }
        }

        private Task ExecuteTimelineServiceAsync(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
        {
            return DoExecuteTimelineService(asyncAction, cancellationToken);
        }

        /// <summary>
        /// On DBConcurrencyException the same action runs a second time; if that also throws, the
        /// exception propagates to the flush.
        /// </summary>
        private async Task DoExecuteTimelineService(Func<CancellationToken, Task> asyncAction, CancellationToken cancellationToken)
        {
            try
            {
                await asyncAction(cancellationToken).ConfigureAwait(false);
            }
            catch (DBConcurrencyException ex)
            {
                ApplicationLog.WriteError(ex);

                // For now, retry once.
                await asyncAction(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
