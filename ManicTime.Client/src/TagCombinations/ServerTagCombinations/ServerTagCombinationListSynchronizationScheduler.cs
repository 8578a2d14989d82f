/*
 * Drives periodic synchronization of the server tag combination list with a one-shot timer that
 * re-arms itself. StartAsync subscribes to license changes and arms the first run after 5 seconds,
 * and each run started while the timer exists re-arms it for 10 minutes. Schedule can only pull
 * the next run earlier. Runs happen only while the current license supports all features, and a
 * change to such a license triggers an immediate run. StopAsync disposes the timer and the
 * subscription and cancels a running synchronization; the timer, the subscription and the
 * stopwatch are only touched under one lock.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.ManicTime.Shared;
using ManicTime.Client.Licensing;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationScheduler
	{
		private readonly ServerTagCombinationListSynchronizationService _serverTagCombinationListSynchronizationService;
		private readonly IObservable<LicenseChanged> _licenseChangedObservable;

		/// <summary>
		/// Doubles as the started flag: null before StartAsync and after StopAsync.
		/// </summary>
		private Timer _updateTimer;
		private IDisposable _licenseChangedSubscription;

		private readonly object _syncRoot = new object();
		/// <summary>
		/// Measures the time since the timer was last armed, so Schedule can work out how long is
		/// left.
		/// </summary>
		private readonly Stopwatch _updateTimerStopwatch = new Stopwatch();

		public ServerTagCombinationListSynchronizationScheduler
		(
			ServerTagCombinationListSynchronizationService serverTagCombinationListSynchronizationService,
			IObservable<LicenseChanged> licenseChangedObservable
		)
		{
			_serverTagCombinationListSynchronizationService = serverTagCombinationListSynchronizationService;
			_licenseChangedObservable = licenseChangedObservable;
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				if (_updateTimer != null)
				{
					throw new InvalidOperationException("Already started");
				}

				_licenseChangedSubscription = _licenseChangedObservable.Subscribe(OnLicenseChanged);

				// AutoReset is false so each arming fires once; SynchronizeNowAsync re-arms it.
				_updateTimer = new Timer
				{
					AutoReset = false
				};
				// onlyIfStarted is true so a tick that races with StopAsync finds no timer and
				// does nothing.
				_updateTimer.Elapsed += (_, __) => SynchronizeNowAsync(true).Forget();
			}

			StartTimer(TimeSpan.FromSeconds(5));

			return Task.FromResult(true);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				_licenseChangedSubscription?.Dispose();
				_licenseChangedSubscription = null;

				_updateTimer?.Dispose();
				_updateTimer = null;

				_serverTagCombinationListSynchronizationService.CancelSynchronization();
			}

			return Task.FromResult(true);
		}

		/// <summary>
		/// Schedules for <paramref name="time"/> only if time until scheduled time is greater than <paramref name="time"/>.
		/// </summary>
		public void Schedule(TimeSpan time)
		{
			lock (_syncRoot)
			{
				// Example: interval 10 minutes with 8 elapsed leaves 2; Schedule of 30 seconds
				// re-arms for 30 seconds, while Schedule of 5 minutes changes nothing.
				if (License.Current.SupportsAllFeatures() && _updateTimer != null && TimeSpan.FromMilliseconds(_updateTimer.Interval) - _updateTimerStopwatch.Elapsed > time)
				{
					StartTimer(time);
				}
			}
		}

		public Task SynchronizeNowAsync(bool onlyIfStarted)
		{
			lock (_syncRoot)
			{
				// && binds tighter than ||, so with onlyIfStarted false a run can happen even
				// before StartAsync, as long as the license allows it.
				if (!License.Current.SupportsAllFeatures() || _updateTimer == null && onlyIfStarted)
				{
					return Task.FromResult(true);
				}

				// If a run is already in progress the service returns that same task, so
				// overlapping calls share one run.
				var task = _serverTagCombinationListSynchronizationService.SynchronizeAsync();

				// Do not schedule if timer was stopped.
				if (_updateTimer != null)
				{
					StartTimer(TimeSpan.FromMinutes(10));
				}

				return task;
			}
		}

		private void StartTimer(TimeSpan time)
		{
			if (time <= TimeSpan.Zero)
			{
				throw new ArgumentException($"Invalid time: {time}", nameof(time));
			}

			lock (_syncRoot)
			{
				_updateTimer.Stop();
				_updateTimer.Interval = time.TotalMilliseconds;
				_updateTimer.Start();

				// Restarted on every arming so Schedule always measures from the current
				// interval's start.
				_updateTimerStopwatch.Restart();
			}
		}

		private void OnLicenseChanged(LicenseChanged licenseChanged)
		{
			lock (_syncRoot)
			{
				// A null subscription means the scheduler is stopped; a change that keeps
				// SupportsAllFeatures the same is ignored.
				if (_licenseChangedSubscription == null || licenseChanged.LicenseAfterChange.SupportsAllFeatures() == licenseChanged.LicenseBeforeChange.SupportsAllFeatures())
				{
					return;
				}

				// A downgrade leaves the timer armed, but its runs are then skipped by the license
				// check in SynchronizeNowAsync.
				if (licenseChanged.LicenseAfterChange.SupportsAllFeatures())
				{
					SynchronizeNowAsync(true).Forget();
				}
			}
		}
	}
}
