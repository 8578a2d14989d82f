/*
 * Registers the synchronization services with Autofac. The factory, the server synchronization
 * service and scheduler, and the master/replica changer are single instances. The local database
 * and the timeline synchronization service get a new instance per resolve.
 */
using Autofac;
using Oblatix.ManicTime.Shared;
using ManicTime.Client.Storage;
using ManicTime.Client.Storage.Synchronization;

namespace ManicTime.Client.Synchronization
{
	public class SynchronizationModule : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			builder.RegisterType<TimelineSynchronizationFactory>().SingleInstance();
			builder.RegisterType<LocalTimelineSynchronizationDatabase>();
			builder.RegisterType<TimelineSynchronizationService>();

			// Server synchronization
			builder.RegisterType<ServerSynchronizationService>().SingleInstance();
			builder.RegisterType<ServerSynchronizationScheduler>().SingleInstance();
			// LocalTimelineSynchronizationDatabase is registered twice, once as itself and once
			// for its interface, and both registrations resolve a new instance each time.
			builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
			builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();

			// Timeline master to replica changing
			builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
		}
	}
}
