/*
 * Starts the server synchronization scheduler when the application starts. On shutdown it stops
 * the scheduler and may run one last synchronization, waiting for it to finish. That final run
 * happens only when the license supports all features, a server is configured with sync not
 * paused, and the "quickExit" setting is off.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Client.Licensing;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage;

namespace ManicTime.Client.Synchronization
{
	public class ServerSynchronizationStartupService : IStartupService
	{
		private readonly ServerSynchronizationScheduler m_ServerSynchronizationScheduler;

		private readonly ServerSynchronizationService m_ServerSynchronizationService;

		private readonly GlobalAppSettings m_AppSettings;

		public ServerSynchronizationStartupService(
			ServerSynchronizationScheduler serverSynchronizationScheduler,
			ServerSynchronizationService serverSynchronizationService,
			GlobalAppSettings appSettings)
		{
			m_ServerSynchronizationScheduler = serverSynchronizationScheduler;
			m_ServerSynchronizationService = serverSynchronizationService;
			m_AppSettings = appSettings;
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			await m_ServerSynchronizationScheduler.StartAsync(cancellationToken);
		    return StartupServiceStartResult.Success;
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// The scheduler is stopped before the exit synchronization starts, so the final run is
			// issued from here and not by the scheduler.
			await m_ServerSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);

			var appSettings = m_AppSettings.GetSnapshot();
			var server = appSettings.GetServer();

			var license = License.Current;

			// With no server configured, server is null and server?.IsSyncPaused == false is
			// false, so exit synchronization is skipped.
			bool synchronizeOnExit =
				license.SupportsAllFeatures()
				&& server?.IsSyncPaused == false
				&& !appSettings.Get<bool>("quickExit");

			if (synchronizeOnExit)
			{
				await m_ServerSynchronizationService.SynchronizeAsync(server, () => true).ConfigureAwait(false);
				// Only this wait uses the caller's cancellation token; the synchronize call before
				// it gets none.
				await m_ServerSynchronizationService.WaitForSynchronizationToCompleteAsync(cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
