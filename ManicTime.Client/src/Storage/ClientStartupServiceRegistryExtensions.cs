/*
 * Adds the client's startup services to a registry in one fluent chain: server synchronization,
 * timeline master/replica changes and timeline index updates.
 */
using Oblatix.ManicTime.Shared.StartupServices;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.Storage
{
    public static class ClientStartupServiceRegistryExtensions
    {
        public static IStartupServiceRegistry AddClientServices(this IStartupServiceRegistry startupServiceRegistry)
        {
            // Each Add returns the registry, so the chain result can be used for further
            // registrations.
            return startupServiceRegistry
                .Add<ServerSynchronizationStartupService>()
                .Add<TimelineMasterAndReplicaChangeService>()
                .Add<ClientTimelineIndexUpdateStartupService>();
        }
    }
}
