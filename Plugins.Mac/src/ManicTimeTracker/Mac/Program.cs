using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Licensing;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.StartupServices;
using Plugins.Mac;
using Shared.Storage.Caching;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite;

namespace ManicTimeTracker.Mac
{
    /// <summary>
    /// The tracker program: builds the container from the settings file, brings the databases up
    /// to date, starts the startup services in order and stops them in reverse on Ctrl+C or
    /// SIGTERM.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Add order is start order; StopAsync stops in reverse.
        /// </summary>
        private static readonly StartupServiceRegistry StartupServices = new StartupServiceRegistry();

        static Program()
        {
            StartupServices.Add<SystemEventTrackingService>()
                .AddClientServices()
                .Add<ReplicationServerStartupService>()
                .Add<TagCombinationListCacheStartupService>()
                .Add<ServerTagCombinationListSynchronizationSchedulerStartupService>();
        }

        public static int Main(string[] args)
        {
            // Exit code 2 means wrong usage.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Tracker.Mac <settings.json>");
                return 2;
            }

            using (var container = BuildContainer(args[0]))
            using (var stopRequested = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stopRequested.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stopRequested.Set(); }))
            {
                // A failing updater or service surfaces here wrapped in AggregateException.
                var services = StartAsync(container, CancellationToken.None).Result;
                Console.WriteLine("Tracking; Ctrl+C stops.");
                // Released by either signal handler.
                stopRequested.Wait();
                StopAsync(services, CancellationToken.None).Wait();
                Console.WriteLine("Stopped.");
            }

            // Flushed after the container and services are disposed, so their last log writes are
            // included.
            ApplicationLog.Flush();
            return 0;
        }

        public static IContainer BuildContainer(string settingsPath)
        {
            var settings = new GlobalAppSettings(settingsPath);
            // Configured before the container exists, so registration and start messages reach
            // LogsDir.
            ApplicationLog.Configure(settings.GetSnapshot().LogsDir());

            var builder = new ContainerBuilder();
            builder.RegisterInstance(settings);
            // Not SingleInstance, so every resolve takes a fresh snapshot.
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            // SingleInstance, so the environment id file is read at most once per process.
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            builder.RegisterInstance(License.Changes);
            RegisterSubject<TagCombinationListSaved>(builder);
            RegisterSubject<CachedValueUpdated<int, TagCombinationList>>(builder);
            RegisterSubject<ServerTagCombinationListSynchronizationStatusChanged>(builder);

            new SQLiteDocumentDatabaseServiceProvider().RegisterServices(builder);
            new SQLiteTimelineDatabaseServiceProvider().RegisterServices(builder);
            builder.RegisterModule<ClientStorageModule>();
            builder.RegisterModule<SynchronizationModule>();
            builder.RegisterModule<ClientStorageServerCommunicationModule>();
            builder.RegisterModule<LocalStoreWritingModule>();
            builder.RegisterModule<MacPluginsModule>();

            builder.RegisterType<EventTracker>().As<IEventTracker>().SingleInstance();
            builder.RegisterType<AggregateTimelineCommandGenerator>().SingleInstance();
            // Registered as themselves only, so the IEnumerable<IStartupService> resolved in
            // StartAsync does not start them again.
            foreach (var type in StartupServices.ServiceTypes)
            {
                builder.RegisterType(type).SingleInstance();
            }

            return builder.Build();
        }

        /// <summary>
        /// Runs every database updater, then starts the services of the registry and those the
        /// modules register; returns them in start order.
        /// </summary>
        public static async Task<IStartupService[]> StartAsync(IContainer container, CancellationToken cancellationToken)
        {
            // Updaters run one after another, each in its own transaction, and all before any
            // service starts.
            foreach (var updater in container.Resolve<IEnumerable<SqlDatabaseUpdater>>())
            {
                await updater.UpdateAsync(cancellationToken).ConfigureAwait(false);
            }

            // Registry services come first, then module-registered ones; StopAsync relies on this
            // order to reverse it.
            var services = StartupServices.ServiceTypes.Select(t => (IStartupService)container.Resolve(t))
                .Concat(container.Resolve<IEnumerable<IStartupService>>()).ToArray();
            foreach (var service in services)
            {
                // A failing start throws and leaves the remaining services unstarted.
                await service.StartAsync(cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"Started {service.GetType().Name}");
            }

            return services;
        }

        public static async Task StopAsync(IStartupService[] services, CancellationToken cancellationToken)
        {
            // A failing stop is logged, and the rest still stop.
            foreach (var service in services.Reverse())
            {
                try
                {
                    await service.StopAsync(cancellationToken).ConfigureAwait(false);
                    ApplicationLog.WriteInfo($"Stopped {service.GetType().Name}");
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public static void RegisterSubject<T>(ContainerBuilder builder)
        {
            // One Subject per T serves as both observable and observer, so publishers and
            // subscribers meet on it.
            builder.RegisterType<Subject<T>>().As<IObservable<T>>().As<IObserver<T>>().SingleInstance();
        }
    }
}
