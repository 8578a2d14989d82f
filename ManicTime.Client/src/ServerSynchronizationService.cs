/*
 * Runs background synchronization for every timeline configured on a server and publishes Started,
 * Completed and ErrorOccured notifications for each one. SynchronizeAsync only launches the work:
 * each timeline's sync runs as a detached task, so the call can return before any sync has
 * finished. _updatingTimelines holds a key for each timeline whose sync is in flight, and a
 * repeated call skips those timelines. A lock keyed by server id covers both the launch loop and
 * the removal of finished keys. WaitForSynchronizationToCompleteAsync waits by polling that set
 * until it is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.Licensing;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client
{
    public class ServerSynchronizationService
    {
        private readonly TimelineSynchronizationFactory _timelineSynchronizationFactory;
        private readonly TimelineSynchronizationService _timelineSynchronizationService;
        /// <summary>
        /// Keyed by server id, so launch loops and key removals for one server are serialized,
        /// while different servers proceed independently.
        /// </summary>
        private readonly Oblatix.ManicTime.Shared.AsyncHelpers.AsyncLockWithKey _lock = new AsyncLockWithKey(true);
        /// <summary>
        /// Used as a concurrent set of in-flight timeline keys; the bool value is always true and
        /// is never read.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> _updatingTimelines = new ConcurrentDictionary<string, bool>();
        private readonly Subject<TimelineSynchronizationStatusChanged> _statusChangedSubject = new Subject<TimelineSynchronizationStatusChanged>();
        /// <summary>
        /// Optional; when null, private changes are sent without any max-change-id filtering.
        /// </summary>
        private readonly ITimelineSynchronizerMaxChangeIdFilterProvider _maxChangeIdFilterProvider;

        public ServerSynchronizationService( TimelineSynchronizationFactory timelineSynchronizationFactory, TimelineSynchronizationService timelineSynchronizationService,
            ITimelineSynchronizerMaxChangeIdFilterProvider maxChangeIdFilterProvider = null)
        {
            _timelineSynchronizationFactory = timelineSynchronizationFactory;
            _timelineSynchronizationService = timelineSynchronizationService;
            _maxChangeIdFilterProvider = maxChangeIdFilterProvider;
        }

        public IObservable<TimelineSynchronizationStatusChanged> Observe()
        {
            // Subscribers receive notifications through ObserveOn on Schedulers.TaskPool, not
            // directly on the thread that calls OnNext inside the sync code.
            return _statusChangedSubject.ObserveOn(Schedulers.TaskPool);
        }

        public async Task SynchronizeAsync(SettingsServer server,
            Func<bool> continueSync)
        {
            try
            {
                // `server?.IsSyncPaused != false` is true for a null server as well as a paused
                // one, so both return before server is dereferenced.
                if (!License.Current.SupportsAllFeatures() || server?.IsSyncPaused != false || !continueSync())
                {
                    return;
                }

                // Every server with a null Id maps to the empty string, so all such servers share
                // one lock and one key prefix.
                var serverKey = server.Id ?? string.Empty;
                using (await _lock.LockAsync(serverKey, CancellationToken.None).ConfigureAwait(false))
                {
                    // A Home server gets no private changes (RemoteToLocal); others sync both ways.
                    var direction = server.ServerType == SettingsServerType.Home
                        ? TimelineSynchronizationDirection.RemoteToLocal
                        : TimelineSynchronizationDirection.Both;
                    foreach (var serverTimeline in server.Timelines)
                    {
                        // The server key is part of the key, so the same timeline on two servers
                        // is synced independently. For example, servers "A" and "B" give the keys
                        // "A;x" and "B;x".
                        var serverTimelineUniqueKey = $"{serverKey};{serverTimeline.GetUniqueKey()}";
                        // TryAdd fails while an earlier call's sync of this timeline is still
                        // running; that timeline is then skipped without any notification.
                        if (_updatingTimelines.TryAdd(serverTimelineUniqueKey, true))
                        {
                            // Raised before setup, so a timeline whose setup throws still gets a
                            // Started notification followed by ErrorOccured.
                            _statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(
                                server, serverTimeline, TimelineStatusChangeType.Started, null));
                            Task synchronization;
                            try
                            {
                                var localDatabase = _timelineSynchronizationFactory
                                    .CreateLocal(serverTimeline);
                                var remoteDatabase = _timelineSynchronizationFactory
                                    .CreateRemote(server, serverTimeline);
                                var handler = _timelineSynchronizationFactory
                                    .CreateHandler(server, serverTimeline);

                                // Batches of up to 1000 changes, with remote locking disabled. The
                                // continuation check re-reads the license each time it is polled,
                                // so losing the license stops the sync between batches.
                                synchronization = _timelineSynchronizationService.SynchronizeAsync(remoteDatabase,
                                        localDatabase, handler,
                                        direction,
                                        1000,
                                        false,
                                        _maxChangeIdFilterProvider,
                                        () => License.Current.SupportsAllFeatures() && continueSync(),
                                        CancellationToken.None);
                            }
                            catch (Exception exc)
                            {
                                // A failed setup ends as a failed sync does, so the key is removed.
                                synchronization = Task.FromException(exc);
                            }

                            // The continuation runs whatever the outcome and is not awaited;
                            // callers who need the syncs finished use
                            // WaitForSynchronizationToCompleteAsync.
                            synchronization
                                .ContinueWith(async t =>
                                {
                                    try
                                    {
                                        if (t.Exception == null)
                                        {
                                            _statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(
                                                server, serverTimeline, TimelineStatusChangeType.Completed, t.Exception));
                                        }
                                        else
                                        {
                                            ApplicationLog.WriteError(t.Exception);
                                            _statusChangedSubject.OnNext(new TimelineSynchronizationStatusChanged(
                                                server, serverTimeline, TimelineStatusChangeType.ErrorOccured, t.Exception));
                                        }

                                        // Re-taking the server lock makes the removal wait until
                                        // any launch loop for this server has finished.
                                        using (await _lock.LockAsync(serverKey, CancellationToken.None))
                                        {
                                            // Removing the key lets a later SynchronizeAsync start
                                            // this timeline again and lets
                                            // WaitForSynchronizationToCompleteAsync finish once
                                            // every key is gone.
                                            _updatingTimelines.TryRemove(serverTimelineUniqueKey, out _);
                                        }
                                    }
                                    catch (OperationCanceledException)
                                    {
                                    }
                                })
                                .Forget();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Other errors are logged and swallowed; a timeline's failed setup or sync is only
                // seen through its ErrorOccured notification.
                ApplicationLog.WriteError(exc);
            }
        }

        /// <summary>
        /// Returns at once when nothing is in flight. A sync started by another call while waiting
        /// extends the wait. Cancelling the token makes Task.Delay throw.
        /// </summary>
        public async Task WaitForSynchronizationToCompleteAsync(CancellationToken cancellationToken)
        {
            while (_updatingTimelines.Count > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
            }
        }
    }
}
