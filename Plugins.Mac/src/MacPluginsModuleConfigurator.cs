using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Plugins.Mac
{
    /// <summary>
    /// Runs the plug-ins' own services while the program runs.
    /// </summary>
    public class MacPluginsModuleConfigurator : IStartupService
    {
        private readonly BrowserWebSocketService _browserWebSocketService;

        public MacPluginsModuleConfigurator(BrowserWebSocketService browserWebSocketService)
        {
            _browserWebSocketService = browserWebSocketService;
        }

        /// <summary>
        /// Not async, so a throwing Start surfaces as an exception from this call rather than as a
        /// faulted task.
        /// </summary>
        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _browserWebSocketService.Start();
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Same here: a throwing Stop throws synchronously.
            _browserWebSocketService.Stop();
            return Task.CompletedTask;
        }
    }
}
