/*
 * Ties ReplicationServerSynchronizationScheduler to application startup and shutdown. StartAsync
 * starts the scheduler and reports success, and StopAsync stops it. Both finish synchronously and
 * return completed tasks.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Client.Storage.Synchronization;

namespace ManicTime.Client.Storage.Synchronization
{
    public class ReplicationServerStartupService : IStartupService
    {
        private readonly ReplicationServerSynchronizationScheduler _replicationServerSynchronizationScheduler;

        public ReplicationServerStartupService(ReplicationServerSynchronizationScheduler replicationServerSynchronizationScheduler)
        {
            _replicationServerSynchronizationScheduler = replicationServerSynchronizationScheduler;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Throws InvalidOperationException if the scheduler is already started, so this
            // service must not be started twice without a stop in between.
            _replicationServerSynchronizationScheduler.Start();
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _replicationServerSynchronizationScheduler.Stop();
            return Task.FromResult(true);
        }
    }
}
