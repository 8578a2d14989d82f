/*
 * Links local store commits to server synchronization. While started, every commit observed from
 * the local store writer schedules a synchronization of the configured server three seconds later.
 * Start subscribes to the writer's commit stream, and Stop disposes that subscription. A shared
 * lock guards the subscription field, so a commit handled after Stop has cleared it is ignored.
 * Nothing is scheduled when the settings snapshot holds no server.
 */
using System;
using ManicTime.Client.Synchronization;
using ManicTime.Client.Tracker.LocalStoreWriting;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreServerSynchronizationScheduler
    {
        private readonly ILocalStoreWriter _localStoreWriter;
        private readonly ServerSynchronizationScheduler _serverSynchronizationScheduler;
        private readonly GlobalAppSettings _appSettings;

        private IDisposable _localStoreCommitSubscription;
        private readonly object _syncRoot = new object();

        public LocalStoreServerSynchronizationScheduler(
            ILocalStoreWriter localStoreWriter,
            ServerSynchronizationScheduler serverSynchronizationScheduler,
            GlobalAppSettings appSettings)
        {
            _localStoreWriter = localStoreWriter;
            _serverSynchronizationScheduler = serverSynchronizationScheduler;
            _appSettings = appSettings;
        }

        public void Start()
        {
            lock (_syncRoot)
            {
                if (_localStoreCommitSubscription != null)
                {
                    // A second Start without a Stop in between throws instead of subscribing
                    // twice.
                    throw new InvalidOperationException("Already started");
                }

                _localStoreCommitSubscription = _localStoreWriter.ObserveCommits().Subscribe(OnLocalStoreCommited);
            }
        }

        public void Stop()
        {
            lock (_syncRoot)
            {
                _localStoreCommitSubscription?.Dispose();
                _localStoreCommitSubscription = null;
            }
        }

        private void OnLocalStoreCommited(LocalStoreCommit commit)
        {
            lock (_syncRoot)
            {
                // A null subscription means Stop has run, so a notification that arrives late
                // schedules nothing.
                if (_localStoreCommitSubscription != null)
                {
                    // Settings are read on each commit, so a server added or removed later takes
                    // effect on the next commit.
                    var server = _appSettings.GetSnapshot().GetServer();
                    if (server != null)
                    {
                        _serverSynchronizationScheduler.Schedule(server.Id, TimeSpan.FromSeconds(3));
                    }
                }
            }
        }
    }
}
