/*
 * Schedules ManicTime server synchronization whenever a saved timeline's committed public change
 * range has changed. Start subscribes to save events on the task pool, and Stop disposes the
 * subscription. Every step, including event handling, runs under one lock, so a stop and an event
 * handler never overlap.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Storage.Synchronization
{
    public class ReplicationServerSynchronizationScheduler
    {
        private readonly IObservable<TimelineSavedEvent> _timelineSavedObservable;
        private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;
        private readonly GlobalAppSettings _appSettings;
        private IDisposable _timelineSavedSubscription;
        private readonly object _syncRoot = new object();

        public ReplicationServerSynchronizationScheduler(
            IObservable<TimelineSavedEvent> timelineSavedObservable,
            ServerSynchronizationScheduler serverSynchronizationScheduler,
            GlobalAppSettings appSettings)
        {
            _timelineSavedObservable = timelineSavedObservable;
            _serverSynchronizationScheduler = serverSynchronizationScheduler;
            _appSettings = appSettings;
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                // A non-null subscription means a start already happened, so a second Start fails
                // instead of subscribing twice.
                if (_timelineSavedSubscription != null)
                {
                    throw new InvalidOperationException("Already started");
                }

                _timelineSavedSubscription = _timelineSavedObservable
                    .ObserveOn(Schedulers.TaskPool)
                    .Subscribe(OnTimelineSaved);
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                // Clearing the field also tells any event already queued on the task pool to do
                // nothing.
                _timelineSavedSubscription?.Dispose();
                _timelineSavedSubscription = null;
            }
        }

        private void OnTimelineSaved(TimelineSavedEvent value)
        {
            lock (_syncRoot)
            {
                // Events can still be delivered after Stop because of ObserveOn, and this check
                // drops them.
                if (_timelineSavedSubscription == null)
                {
                    return;
                }

                if (value.TimelineAfterSave == null)
                {
                    return;
                }

                // An unchanged committed range needs no sync. When there was no timeline or public
                // log before the save, Equals(null, range) is false, so the first public commit
                // does trigger scheduling.
                if (Equals(value.TimelineBeforeSave?.PublicChangeLog?.CommitedRange, value.TimelineAfterSave.PublicChangeLog.CommitedRange))
                {
                    return;
                }

                // Each valid server of type ManicTimeServer is scheduled 3 seconds ahead; other
                // server types are skipped.
                _appSettings.GetSnapshot()
                    .GetAllValidServers()
                    .Where(s => s.ServerType == SettingsServerType.ManicTimeServer)
                    .Each(s => _serverSynchronizationScheduler.Schedule(s.Id, TimeSpan.FromSeconds(3)));
            }
        }
    }
}
