/*
 * Startup service that runs the local store timeline writer and flushes it on a one-shot timer,
 * which rearms itself after each flush. Settings decide whether storage is enabled (default true)
 * and the flush interval in seconds (default 60). An interval of zero or less leaves the timer
 * null, and then both start and stop do nothing. Stop and each flush share an async lock and the
 * _isStopped flag, so after stop no further flush runs.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class SystemEventTrackingService : IStartupService
    {
        private readonly LocalStoreTimelineWriter _localStoreTimelineWriter;
        private readonly LocalStoreServerSynchronizationScheduler _localStoreServerSynchronizationScheduler;
        private readonly Timer _flushTimer;
        private readonly bool _storageEnabled;

        private readonly AsyncLock _lock = new AsyncLock();
        private bool _isStopped;

        /// <summary>
        /// This is the flush interval minus three seconds, floored at zero, and it is passed to
        /// every FlushAsync. For example, 60 s gives 57 s, and an interval of 2 s gives zero.
        /// </summary>
        private readonly TimeSpan _minIntervalBetweenFlush;

        public SystemEventTrackingService(
            LocalStoreTimelineWriter localStoreTimelineWriter,
            LocalStoreServerSynchronizationScheduler localStoreServerSynchronizationScheduler,
            GlobalAppSettings appSettings)
        {
            _localStoreTimelineWriter = localStoreTimelineWriter;
            _localStoreServerSynchronizationScheduler = localStoreServerSynchronizationScheduler;
            var appSettingsSnapshot = appSettings.GetSnapshot();
            _storageEnabled = appSettingsSnapshot.Get<bool?>("tracking.localStore.enabled") ?? true;
            int flushInterval = appSettingsSnapshot.Get<int?>("tracking.localStore.flushInterval") ?? 60;
            if (flushInterval > 0)
            {
                var flushIntervalTimeSpan = TimeSpan.FromSeconds(flushInterval);
                // With AutoReset off, the timer fires once. The Elapsed handler restarts it, so
                // the next tick is counted from the end of the previous flush.
                _flushTimer = new Timer(flushIntervalTimeSpan.TotalMilliseconds) {AutoReset = false};
                _flushTimer.Elapsed += FlushTimer_Elapsed;
                _minIntervalBetweenFlush = flushIntervalTimeSpan > TimeSpan.FromSeconds(3)
                    ? flushIntervalTimeSpan.Subtract(TimeSpan.FromSeconds(3))
                    : TimeSpan.Zero;
            }
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_flushTimer != null)
            {
                _localStoreServerSynchronizationScheduler.Start();
                // The scheduler and writer start even when storage is disabled. The flag is passed
                // to the writer, and only the flush timer is held back.
                _localStoreTimelineWriter.Start(_storageEnabled);
                if (_storageEnabled)
                {
                    _flushTimer.Start();
                    ApplicationLog.WriteInfo("Local store enabled.");
                }
                else
                {
                    ApplicationLog.WriteInfo("Local store disabled.");
                }
            }

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            if (_flushTimer != null)
            {
                using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
                {
                    // A repeated stop returns here without stopping the writer again.
                    if (_isStopped)
                    {
                        return;
                    }

                    _isStopped = true;
                    // The flag is set and the timer stopped under the lock, before the writer
                    // stops. A tick that takes the lock later sees _isStopped and returns without
                    // flushing.
                    _flushTimer.Stop();

                    await _localStoreTimelineWriter.StopAsync(cancellationToken).ConfigureAwait(false);
                    _localStoreServerSynchronizationScheduler.Stop();
                }
            }
        }

        /// <summary>
        /// As an async void handler, it has no caller that could observe an exception, so every
        /// exception is caught and written to the application log.
        /// </summary>
        private async void FlushTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                ApplicationLog.WriteInfo($"FlushTimer start (isStopped: {_isStopped})");
                // The wait for the shared lock is given a three-second limit.
                using (await _lock.LockAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false))
                {
                    if (_isStopped)
                    {
                        return;
                    }

                    await _localStoreTimelineWriter.FlushAsync(_minIntervalBetweenFlush, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
            finally
            {
                // Rearms the one-shot timer after a success, an error or an early return, unless
                // the service has been stopped.
                if (!_isStopped)
                {
                    _flushTimer.Start();
                }

                ApplicationLog.WriteInfo($"FlushTimer end (isStopped: {_isStopped})");
            }
        }
    }
}
