/*
 * Runs the master/replica check in the background while the application runs. A check is triggered
 * every minute by a timer and on each settings update, on the task pool. Running checks are
 * counted in m_CheckCount. StopAsync removes both triggers, cancels the shared token, and polls
 * every 100 ms until the count returns to zero.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Timer = System.Timers.Timer;

namespace ManicTime.Client.Synchronization
{
	public class TimelineMasterAndReplicaChangeService : IStartupService
	{
		private readonly GlobalAppSettings m_AppSettings;

		private readonly TimelineMasterAndReplicaChanger m_Changer;

		private readonly Timer m_CheckTimer;
		
		private readonly CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();

		private IDisposable m_SettingsSubscription;

		private int m_CheckCount;

		public TimelineMasterAndReplicaChangeService(GlobalAppSettings appSettings, TimelineMasterAndReplicaChanger changer)
		{
			m_AppSettings = appSettings;
			m_Changer = changer;

			// System.Timers.Timer repeats by default and raises Elapsed on a pool thread, so
			// checks can overlap; the changer's async lock serializes them.
			m_CheckTimer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
			m_CheckTimer.Elapsed += (sender, args) => CheckTimelines();
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			m_SettingsSubscription = m_AppSettings.ObserveUpdates().ObserveOn(Schedulers.TaskPool).Subscribe(x => CheckTimelines());
			m_CheckTimer.Start();

			return Task.FromResult(StartupServiceStartResult.Success);
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			m_CheckTimer.Stop();
			m_SettingsSubscription?.Dispose();

			m_CancellationTokenSource.Cancel();
			// Waits for in-flight checks to see the cancellation and exit; cancelling the caller's
			// token makes Task.Delay throw and ends the wait early.
			while (m_CheckCount > 0)
			{
				await Task.Delay(100, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// async void suits an event handler, so every exception is caught inside and none reaches
		/// the timer or the subscription.
		/// </summary>
		private async void CheckTimelines()
		{
			// The count is raised before the first await, so a StopAsync that starts right after
			// this call still waits for it.
			Interlocked.Increment(ref m_CheckCount);
			try
			{
				await m_Changer.CheckTimelinesAsync(m_CancellationTokenSource.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
			}
			finally
			{
				Interlocked.Decrement(ref m_CheckCount);
			}
		}
	}
}
