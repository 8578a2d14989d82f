using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using System.Threading;
using Autofac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite;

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

        public IContainer BuildStorageContainer(Action<ContainerBuilder> register = null)
        {
            var builder = new ContainerBuilder();
            var settings = new GlobalAppSettings(SettingsPath);
            builder.RegisterInstance(settings);
            builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
            builder.RegisterType<DeviceInfoReader>().As<IDeviceInfoReader>().SingleInstance();
            new SQLiteDocumentDatabaseServiceProvider().RegisterServices(builder);
            new SQLiteTimelineDatabaseServiceProvider().RegisterServices(builder);
            register?.Invoke(builder);
            var container = builder.Build();
            foreach (var updater in container.Resolve<IEnumerable<SqlDatabaseUpdater>>())
            {
                updater.UpdateAsync(CancellationToken.None).Wait();
            }

            return container;
        }

        /// <summary>
        /// Starts the sync server stand-in on a free loopback port.
        /// </summary>
        public static async Task<(WebApplication Server, string Url)> StartSyncServerAsync(params string[] args)
        {
            var server = SyncServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0" }.Concat(args).ToArray());
            await server.StartAsync();
            return (server, server.Urls.Single());
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
