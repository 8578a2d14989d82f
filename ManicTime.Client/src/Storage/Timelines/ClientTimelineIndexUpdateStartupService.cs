/*
 * Adapts the index update service to the startup-service contract, starting and stopping it with
 * the application.
 */
using Oblatix.ManicTime.Shared.StartupServices;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Timelines
{
    public class ClientTimelineIndexUpdateStartupService : IStartupService
    {
        private readonly ClientTimelineIndexUpdateService _clientTimelineIndexUpdateService;

        public ClientTimelineIndexUpdateStartupService(ClientTimelineIndexUpdateService clientTimelineIndexUpdateService)
        {
            _clientTimelineIndexUpdateService = clientTimelineIndexUpdateService;
        }

        /// <summary>
        /// Reports Started right away; the service's delayed pass over existing timelines keeps
        /// running after this returns.
        /// </summary>
        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _clientTimelineIndexUpdateService.Start();
            return Task.FromResult(StartupServiceStartResult.Started);
        }

        /// <summary>
        /// Stops synchronously and returns a completed task, ignoring the cancellation token.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _clientTimelineIndexUpdateService.Stop();
            return Task.FromResult(true);
        }
    }
}
