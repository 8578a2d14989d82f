/*
 * Hooks the tag combination list synchronization scheduler into application startup and shutdown,
 * reporting Started once the scheduler has armed its first run.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationSchedulerStartupService : IStartupService
	{
		private readonly ServerTagCombinationListSynchronizationScheduler _serverTagCombinationListSynchronizationScheduler;

		public ServerTagCombinationListSynchronizationSchedulerStartupService(ServerTagCombinationListSynchronizationScheduler serverTagCombinationListSynchronizationScheduler)
		{
			_serverTagCombinationListSynchronizationScheduler = serverTagCombinationListSynchronizationScheduler;
		}

		public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			// The scheduler throws InvalidOperationException when already started, so starting
			// this service twice fails.
			await _serverTagCombinationListSynchronizationScheduler.StartAsync(cancellationToken);
			return StartupServiceStartResult.Started;
		}

		public async Task StopAsync(CancellationToken cancellationToken)
		{
			// Stopping only signals cancellation to a running synchronization; it does not wait
			// for it to end.
			await _serverTagCombinationListSynchronizationScheduler.StopAsync(cancellationToken).ConfigureAwait(false);
		}
	}
}
