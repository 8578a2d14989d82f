/*
 * Autofac module that registers the client's storage and synchronization services, each as a
 * single shared instance per container. The tag-combination and SSL-certificate-exception
 * databases are registered only under their interfaces, so resolving their concrete classes fails.
 * The remaining services are registered under their own types.
 */
using Autofac;
using ManicTime.Client.Storage.SslCertificates;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;

namespace ManicTime.Client.Storage
{
    public class ClientStorageModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // As<ITagCombinationListDatabase> replaces the default self-registration, so consumers
            // must depend on the interface.
            builder.RegisterType<TagCombinationListDatabase>()
                .As<ITagCombinationListDatabase>()
                .SingleInstance();

            builder.RegisterType<ServerTagCombinationListService>().SingleInstance();

            // Also exposed only through its interface, ISslCertificateExceptionDatabase.
            builder.RegisterType<SslCertificateExceptionDatabase>()
                .As<ISslCertificateExceptionDatabase>()
                .SingleInstance();

            builder.RegisterType<ServerTagCombinationListSynchronizationService>()
                .SingleInstance();

            builder.RegisterType<ServerTagCombinationListSynchronizationScheduler>()
                .SingleInstance();

            builder.RegisterType<ReplicationServerSynchronizationScheduler>()
                .SingleInstance();

            builder.RegisterType<TagCombinationListCache>()
                .SingleInstance();

            // Shared with ClientTimelineIndexUpdateStartupService, so Start and Stop act on the
            // same subscription.
            builder.RegisterType<ClientTimelineIndexUpdateService>()
                .SingleInstance();
        }
    }
}
