using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client.Licensing;
using ManicTime.Client.Synchronization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace ManicTime.Client
{
	/// <summary>
	/// Runs one pending sync slot per server ID, checked every second. All shared state is guarded
	/// by _syncRoot; _pausedServers is a plain HashSet and relies on that lock.
	/// </summary>
	public class ServerSynchronizationScheduler
	{
		private readonly object _syncRoot = new object();

		private readonly GlobalAppSettings _appSettings;
		private readonly ServerSynchronizationService _serverSynchronizationService;
		private readonly IObservable<LicenseChanged> _licenseChangedObservable;

		private readonly ConcurrentDictionary<string, ScheduledServerSynchronization> _scheduledServers = new ConcurrentDictionary<string, ScheduledServerSynchronization>();
		private readonly HashSet<string> _pausedServers = new HashSet<string>();

		private Timer _updateTimer;
		private IDisposable _licenseSubscription;
		private IDisposable _appSettingsSubscription;

		public ServerSynchronizationScheduler(GlobalAppSettings appSettings, ServerSynchronizationService serverSynchronizationService, IObservable<LicenseChanged> licenseChangedObservable)
		{
			_appSettings = appSettings;
			_serverSynchronizationService = serverSynchronizationService;
			_licenseChangedObservable = licenseChangedObservable;
		}

		public Task StartAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				// A non-null timer marks the running state; other handlers check their own fields
				// to ignore callbacks that arrive after StopAsync.
				if (_updateTimer != null)
				{
					throw new InvalidOperationException("Already started");
				}

				_licenseSubscription = _licenseChangedObservable.Subscribe(OnLicenseChanged);

				_updateTimer = new Timer(TimeSpan.FromSeconds(1).TotalMilliseconds);
				_updateTimer.Elapsed += (_, __) => OnUpdateTimerElapsed();
				_updateTimer.Start();

				_appSettingsSubscription = _appSettings.ObserveUpdates()
					.ObserveOn(Schedulers.TaskPool)
					.Subscribe(OnAppSettingsChanged);

				// Schedules every valid server immediately, so the first syncs start about 5 s
				// after start.
				RescheduleAllServers(License.Current);
			}

			return Task.FromResult(true);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			lock (_syncRoot)
			{
				_licenseSubscription?.Dispose();
				_licenseSubscription = null;

				_appSettingsSubscription?.Dispose();
				_appSettingsSubscription = null;

				_updateTimer?.Dispose();
				_updateTimer = null;

				_scheduledServers.Clear();
			}

			return Task.FromResult(true);
		}

		public void Schedule(string serverId, TimeSpan time)
		{
			lock (_syncRoot)
			{
				// Calls made while stopped are ignored.
				if (_updateTimer == null)
				{
					return;
				}

				DoSchedule(serverId, time, time);
			}
		}

		private void OnUpdateTimerElapsed()
		{
			lock (_syncRoot)
			{
				if (_updateTimer == null)
				{
					return;
				}

				Dictionary<string, SettingsServer> serversById = null;
				// Iterating a ConcurrentDictionary while removing and re-adding entries is allowed
				// and does not throw.
				foreach (var scheduledServer in _scheduledServers.Values)
				{
					if (scheduledServer.TimeUntilNextSync <= TimeSpan.Zero)
					{
						if (serversById == null)
						{
							// The settings snapshot is read lazily, only when some server is due.
							// A null Id is keyed as an empty string to match DoSchedule.
							serversById = _appSettings.GetSnapshot().GetAllValidServers().ToDictionary(s => s.Id ?? string.Empty);
						}

						var server = serversById.GetValueOrDefault(scheduledServer.ServerId);

						// Removed before the sync starts, so the same server is not fired again on
						// the next tick.
						_scheduledServers.TryRemove(scheduledServer.ServerId, out _);

						if (server != null)
						{
							// Fire and forget. The callback reports whether the server is still
							// unpaused, checked under the lock whenever the sync asks.
							_serverSynchronizationService.SynchronizeAsync(server, () =>
							{
								lock (_syncRoot)
								{
									return !_pausedServers.Contains(server.Id ?? string.Empty);
								}
							}).Forget();

							// Servers removed from settings are dropped here and are not
							// rescheduled.
							Schedule(server.Id, GetSyncInterval(server));
						}
					}
				}
			}
		}

		private void OnLicenseChanged(LicenseChanged licenseChanged)
		{
			lock (_syncRoot)
			{
				// Reschedules only when the all-features capability actually flips.
				if (_licenseSubscription == null || licenseChanged.LicenseAfterChange.SupportsAllFeatures() == licenseChanged.LicenseBeforeChange.SupportsAllFeatures())
				{
					return;
				}

				RescheduleAllServers(licenseChanged.LicenseAfterChange);
			}
		}

		private void OnAppSettingsChanged(GlobalAppSettingsSnapshot appSettingsSnapshot)
		{
			lock (_syncRoot)
			{
				if (_appSettingsSubscription == null)
				{
					return;
				}

				RescheduleAllServers(License.Current);
			}
		}

		private void Schedule(SettingsServer server)
		{
			// A server that is not yet scheduled first syncs in 5 s. One already scheduled keeps
			// its slot unless that slot is later than a full interval.
			DoSchedule(server.Id, TimeSpan.FromSeconds(5), GetSyncInterval(server));
		}

		private TimeSpan GetSyncInterval(SettingsServer settingsServer)
		{
			// Defaults to 180 s when the server has no interval set.
			return TimeSpan.FromSeconds(settingsServer.SyncInterval ?? 3 * 60);
		}

		private void DoSchedule(string serverId, TimeSpan timeIfNotScheduled, TimeSpan timeIfAlreadyScheduled)
		{
			// Nothing is scheduled without the all-features licence.
			if (!License.Current.SupportsAllFeatures())
			{
				return;
			}

			serverId = serverId ?? string.Empty;

			var scheduledServer = _scheduledServers.GetValueOrDefault(serverId);

			var time = scheduledServer == null ? timeIfNotScheduled : timeIfAlreadyScheduled;
			// Only moves a pending sync earlier, never later. For example, with 200 s remaining
			// and a 180 s interval, the slot is replaced with 180 s.
			if (scheduledServer == null || scheduledServer.TimeUntilNextSync > timeIfAlreadyScheduled)
			{
				_scheduledServers[serverId] = new ScheduledServerSynchronization(serverId, time);
			}
		}

		private void RescheduleAllServers(License license)
		{
			// The paused set is rebuilt from settings every time.
			_pausedServers.Clear();

			if (!license.SupportsAllFeatures())
			{
				// Losing the capability drops every pending sync.
				_scheduledServers.Clear();
				return;
			}

			var servers = _appSettings.GetSnapshot().GetAllValidServers();

			foreach (var server in servers)
			{
				if (server.IsSyncPaused)
				{
					var serverKey = server.Id ?? string.Empty;
					_scheduledServers.TryRemove(serverKey, out _);
					_pausedServers.Add(serverKey);
				}
				else
				{
					Schedule(server);
				}
			}
		}
	}
}
