/*
 * Registers the local-store writing types with Autofac. The timeline writer is one shared
 * instance, resolved both as itself and as ILocalStoreWriter, while the change factory and change
 * generator use Autofac's default per-dependency lifetime.
 */
using Autofac;
using ManicTime.Client.Tracker.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;

namespace ManicTime.Client.Tracker.Storage.LocalStoreWriting
{
    public class LocalStoreWritingModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<LocalStoreChangeFactory>();
            builder.RegisterType<LocalStoreChangeGenerator>();
            builder.RegisterType<LocalStoreTimelineWriter>().AsSelf().As<ILocalStoreWriter>().SingleInstance();
            builder.RegisterType<TrackerTimelineService>().SingleInstance();
            builder.RegisterType<LocalStoreServerSynchronizationScheduler>().SingleInstance();
        }
    }
}
