using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using System.Threading;
using Autofac;
using ManicTime.Client.Licensing;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage;
using ManicTime.Client.Storage.SslCertificates;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using ManicTimeTracker.Mac;
using Newtonsoft.Json.Linq;
using Shared.Storage.Caching;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A temporary data folder with a settings file, and containers built on it as the program
    /// builds its own.
    /// </summary>
    public class TestData : IDisposable
    {
        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "tracker-tests", Guid.NewGuid().ToString("N"));

        public string SettingsPath => Path.Combine(DataDir, "settings.json");

        public TestData(object settings = null)
        {
            Directory.CreateDirectory(DataDir);
            WriteSettings(settings ?? new { });
        }

        public void WriteSettings(object settings)
        {
            File.WriteAllText(SettingsPath, JObject.FromObject(settings).ToString());
        }

        /// <summary>
        /// The client's modules over the storage, with the events as subjects.
        /// </summary>
        public IContainer BuildClientContainer(Action<ContainerBuilder> register = null)
        {
            return BuildStorageContainer(b =>
            {
                b.RegisterModule<ClientStorageModule>();
                b.RegisterModule<SynchronizationModule>();
                b.RegisterModule<ClientStorageServerCommunicationModule>();
                b.RegisterInstance(License.Changes);
                Program.RegisterSubject<TagCombinationListSaved>(b);
                Program.RegisterSubject<CachedValueUpdated<int, TagCombinationList>>(b);
                Program.RegisterSubject<ServerTagCombinationListSynchronizationStatusChanged>(b);
                // Runs last, so the caller's registrations override the defaults.
                register?.Invoke(b);
            });
        }

        public IContainer BuildStorageContainer(Action<ContainerBuilder> register = null)
        {
            var builder = new ContainerBuilder();
            var settings = new GlobalAppSettings(SettingsPath);
            builder.RegisterInstance(settings);
            // With no lifetime given, a new snapshot is taken on each resolve.
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            new SQLiteDocumentDatabaseServiceProvider().RegisterServices(builder);
            new SQLiteTimelineDatabaseServiceProvider().RegisterServices(builder);
            register?.Invoke(builder);
            var container = builder.Build();
            // Every updater runs before the container is returned, so tests start on an up-to-date
            // schema. Wait throws an AggregateException if one fails.
            foreach (var updater in container.Resolve<IEnumerable<SqlDatabaseUpdater>>())
            {
                updater.UpdateAsync(CancellationToken.None).Wait();
            }

            return container;
        }

        /// <summary>
        /// The live entities of each tracker timeline, by timeline type: the last change of each.
        /// </summary>
        public static async Task<Dictionary<string, Change[]>> ReadLiveAsync(IContainer container, string entityType = EntityTypes.Activity)
        {
            var result = new Dictionary<string, Change[]>();
            foreach (var timeline in await container.Resolve<TrackerTimelineService>().EnsureTimelinesExistAsync(CancellationToken.None))
            {
                // At most 100000 changes are read, so a test with more would see a partial state.
                var changes = (await container.Resolve<ITimelineService>().GetNewChangesAsync(timeline.TimelineKey, null, 100000, CancellationToken.None)).Changes;
                // GroupBy keeps the read order within each group, so Last is the newest change of
                // an entity only if the changes come back oldest first. Entities whose newest
                // change is a delete are left out. Two timelines of the same type would overwrite
                // each other's entry.
                result[timeline.Schema.Type.Name] = changes.Where(c => c.EntityType == entityType).GroupBy(c => c.EntityId).Select(g => g.Last())
                    .Where(c => c.ChangeType != ChangeType.Delete).OrderBy(c => c.EntityId).ToArray();
            }

            return result;
        }

        public static ServerHttpClientSender CreateSender(IContainer container)
        {
            return new ServerHttpClientSender(NoCredentials.Value, new KeyValuePair<string, string>[0],
                container.Resolve<ServerHttpHeaders>(), container.Resolve<ISslCertificateExceptionDatabase>());
        }

        public static ServerHttpClient CreateClient(IContainer container, string url)
        {
            return container.Resolve<ServerHttpClientFactory>().CreateHttpClient(url, NoCredentials.Value, new KeyValuePair<string, string>[0]);
        }

        /// <summary>
        /// Starts the sync server stand-in on a free loopback port.
        /// </summary>
        public static async Task<(WebApplication Server, string Url)> StartSyncServerAsync(params string[] args)
        {
            // Port 0 lets the system pick a free port. The caller's arguments come after it, and
            // Urls gives the address actually bound once the server has started.
            var server = SyncServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(args).ToArray());
            await server.StartAsync();
            return (server, server.Urls.Single());
        }

        /// <summary>
        /// Waits until the condition holds, for at most ten seconds.
        /// </summary>
        public static async Task WaitUntilAsync(Func<bool> condition)
        {
            // At most 100 waits of 100 ms, about ten seconds in all. A condition that is still
            // false after that ends the loop without an exception.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(100);
            }

            // The condition is checked once more, so one that turns true during the last delay
            // still passes.
            Assert.True(condition());
        }

        public void Dispose()
        {
            try
            {
                // An IOException, such as a file still held open, leaves the folder behind rather
                // than failing the test.
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
