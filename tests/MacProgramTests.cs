using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTimeTracker.Mac;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Plugins.Mac;
using Shared.Storage.Timelines.ChangeLogs;
using WebSocketSharp;
using WebSocketSharp.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program as it runs on the macOS stand-ins, whose state file the tests rewrite.
    /// </summary>
    public class MacProgramTests : IDisposable
    {
        /// <summary>
        /// The tests and the program they start share one state file, which WriteState replaces as
        /// a whole.
        /// </summary>
        private static readonly string StatePath = Path.Combine(Path.GetTempPath(), "tracker-tests", "macos-state.json");
        private readonly TestData _data = new TestData(new { dataDir = "data" });

        static MacProgramTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
            Environment.SetEnvironmentVariable("MACOS_STANDIN_STATE", StatePath);
        }

        public void Dispose()
        {
            _data.Dispose();
        }

        [DllImport("macos")]
        private static extern int macos_standin_live_objects();

        /// <summary>
        /// The window list has the Dock at layer 20 above the application's window at layer 0,
        /// named "{name} window". A rewrite with the same values still counts as new input.
        /// </summary>
        private static void WriteState(string name, int pid, string focusedWindowTitle, double secondsSinceLastInput = 0, params string[] notifications)
        {
            File.WriteAllText(StatePath, JObject.FromObject(new
            {
                frontmostApplication = new { name, pid, bundlePath = $"/Applications/{name}.app" },
                windows = new[] { new { owner = "Dock", name = "Dock", layer = 20 }, new { owner = name, name = name + " window", layer = 0 } },
                focusedWindowTitle,
                secondsSinceLastInput,
                notifications
            }).ToString());
        }

        /// <summary>
        /// Per tracker timeline type, the live activities and the group key of each activity.
        /// </summary>
        private static async Task<Dictionary<string, (Change Activity, string GroupKey)[]>> ReadAsync(IContainer container)
        {
            var groups = await TestData.ReadLiveAsync(container, EntityTypes.Group);
            // Single throws unless exactly one group has the activity's groupId.
            return (await TestData.ReadLiveAsync(container)).ToDictionary(p => p.Key, p => p.Value
                .Select(c => (c, groups[p.Key].Single(g => g.EntityId == c.NewValues.GetValue<int>("groupId")).NewValues.GetValue<string>("key"))).ToArray());
        }

        [Fact]
        public async Task TheProgramStartsAndStopsOnSigtermWithAFinalFlush()
        {
            WriteState("Safari", 501, "Apple");
            var output = Path.GetDirectoryName(typeof(MacProgramTests).Assembly.Location);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            // Runs Tracker.Mac.dll with the tests' runtime config and dependency list, and the
            // test data's settings file as its argument.
            foreach (var argument in new[] { "exec", "--runtimeconfig", Path.Combine(output, "tests.runtimeconfig.json"), "--depsfile", Path.Combine(output, "tests.deps.json"),
                Path.Combine(output, "Tracker.Mac.dll"), _data.SettingsPath })
            {
                start.ArgumentList.Add(argument);
            }

            start.Environment["MACOS_STANDIN_STATE"] = StatePath;
            using (var program = Process.Start(start))
            {
                // The first line is printed once tracking has begun.
                Assert.Equal("Tracking; Ctrl+C stops.", await program.StandardOutput.ReadLineAsync());
                await Task.Delay(TimeSpan.FromSeconds(3));
                // Sends SIGTERM, so the program can flush before it exits with code 0;
                // Process.Kill would send SIGKILL.
                Process.Start("kill", $"-TERM {program.Id}").WaitForExit();
                Assert.True(program.WaitForExit(30000));
                Assert.Equal(0, program.ExitCode);
            }

            // The message is the last tab-separated field of each log line; "Started " is 8
            // characters long.
            var log = File.ReadAllLines(Path.Combine(_data.DataDir, "data", "Logs", "ManicTime.log")).Select(l => l.Split('\t').Last()).ToArray();
            var started = log.Where(l => l.StartsWith("Started ")).Select(l => l.Substring(8)).ToArray();
            Assert.Equal(new[] { "SystemEventTrackingService", "ServerSynchronizationStartupService", "TimelineMasterAndReplicaChangeService",
                "ClientTimelineIndexUpdateStartupService", "ReplicationServerStartupService", "TagCombinationListCacheStartupService",
                "ServerTagCombinationListSynchronizationSchedulerStartupService", "MacPluginsModuleConfigurator" }, started);
            // Services stop in the reverse order of their start.
            Assert.Equal(started.Reverse(), log.Where(l => l.StartsWith("Stopped ")).Select(l => l.Substring(8)));

            // A new container over the same data reads what the program flushed before it exited.
            using (var container = Program.BuildContainer(_data.SettingsPath))
            {
                Assert.Equal("Apple", (await ReadAsync(container))["CyveTor/Applications"].Single().Activity.NewValues.GetValue<string>("name"));
            }
        }

        [Fact]
        public async Task ApplicationsInTurnGiveActivitiesTitledFromTheAccessibilityApiOrTheWindowList()
        {
            WriteState("Safari", 501, "Apple");
            // Counted before the program runs, so objects that are still alive from earlier tests
            // do not count.
            var liveObjects = macos_standin_live_objects();
            using (var container = Program.BuildContainer(_data.SettingsPath))
            {
                var services = await Program.StartAsync(container, CancellationToken.None);
                await Task.Delay(TimeSpan.FromSeconds(2.5));
                WriteState("Terminal", 502, null);
                await Task.Delay(TimeSpan.FromSeconds(2.5));
                await Program.StopAsync(services, CancellationToken.None);
                // Each object that the title lookups got from macOS was released.
                Assert.Equal(liveObjects, macos_standin_live_objects());

                var applications = (await ReadAsync(container))["CyveTor/Applications"];
                // Safari's title comes from the focused window title. Terminal has none, so its
                // title is the name of its window in the window list.
                Assert.Equal(new[] { "Apple", "Terminal window" }, applications.Select(a => a.Activity.NewValues.GetValue<string>("name")));
                Assert.Equal(new[] { "Safari.app", "Terminal.app" }, applications.Select(a => a.GroupKey));
            }
        }

        [Fact]
        public async Task ABrowserPageBecomesADocumentUnlessItIsPrivate()
        {
            WriteState("Firefox", 600, "Example");
            using (var container = Program.BuildContainer(_data.SettingsPath))
            {
                var services = await Program.StartAsync(container, CancellationToken.None);
                using (var socket = new WebSocket($"ws://127.0.0.1:{BrowserWebSocketService.Port}/"))
                {
                    socket.Connect();
                    // A message that comes while the server still opens the connection is dropped: wait for its session.
                    var server = (WebSocketServer)typeof(BrowserWebSocketService).GetField("_server", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(container.Resolve<BrowserWebSocketService>());
                    await TestData.WaitUntilAsync(() => server.WebSocketServices["/"].Sessions.Count == 1);
                    socket.Send("{\"processName\": \"Firefox\", \"title\": \"Example\", \"url\": \"https://example.com/page\", \"isPrivate\": false}");
                    await Task.Delay(TimeSpan.FromSeconds(2.5));
                    // A private page gives no document, so only the first page remains.
                    socket.Send("{\"processName\": \"Firefox\", \"title\": \"Secret\", \"url\": \"https://secret.example/\", \"isPrivate\": true}");
                    await Task.Delay(TimeSpan.FromSeconds(2.5));
                }

                await Program.StopAsync(services, CancellationToken.None);

                var read = await ReadAsync(container);
                var document = read["CyveTor/Documents"].Single();
                Assert.Equal("https://example.com/page", document.Activity.NewValues.GetValue<string>("name"));
                Assert.Equal("example.com", document.GroupKey);
                Assert.Contains(read["CyveTor/Applications"], a => a.Activity.EntityId == document.Activity.NewValues.GetValue<int>("parentId"));
            }
        }

        [Fact]
        public async Task NoInputPastTheIdleTimeoutAndALockGiveInactiveComputerUsage()
        {
            WriteState("Safari", 501, "Apple");
            using (var container = Program.BuildContainer(_data.SettingsPath))
            {
                // A tick reads the input time before it reports the application, so the input must
                // come between two ticks' reads.
                async Task TickAfterAsync(DateTime time) => await container.Resolve<IEventTracker>().Observe().OfType<ApplicationTrackerEvent>()
                    .FirstAsync(e => e.Time > time).Timeout(TimeSpan.FromSeconds(10));
                var services = await Program.StartAsync(container, CancellationToken.None);
                await Task.Delay(TimeSpan.FromSeconds(1.5));
                // Waits for a tick after now, so the input written next falls between two ticks'
                // reads.
                await TickAfterAsync(DateTime.Now);
                // The last input.
                var inputAt = DateTime.Now;
                // Rewriting the state counts as input.
                WriteState("Safari", 501, "Apple");
                await TickAfterAsync(DateTime.Now);
                var now = Clock.DateTimeNow;
                try
                {
                    // Six minutes pass without input.
                    Clock.DateTimeNow = () => DateTime.Now.AddMinutes(6);
                    // Idle seconds are 360 plus the real time since the input; 2 s after it, that
                    // is 362.
                    WriteState("Safari", 501, "Apple", 360 + (DateTime.Now - inputAt).TotalSeconds);
                    await Task.Delay(TimeSpan.FromSeconds(2.5));
                    // The lock notification comes after the idle period.
                    WriteState("Safari", 501, "Apple", 360 + (DateTime.Now - inputAt).TotalSeconds, "com.apple.screenIsLocked");
                    await Task.Delay(TimeSpan.FromSeconds(2.5));
                    await Program.StopAsync(services, CancellationToken.None);
                }
                finally
                {
                    // The clock is restored even on failure, so later tests see the real time.
                    Clock.DateTimeNow = now;
                }

                var read = await ReadAsync(container);
                var usage = read["CyveTor/ComputerUsage"];
                Assert.Equal(new[] { "CyveTor/Active", "CyveTor/Inactive", "CyveTor/Locked" }, usage.Select(a => a.GroupKey));
                Assert.Equal(new[] { true, false, false }, usage.Select(a => a.Activity.NewValues.GetValue<bool>("isActive")));
                var active = usage[0].Activity.NewValues.GetActivityTimeInterval();
                // The 1.5 s allows for the tick interval around the recorded input time.
                Assert.True(active.End < inputAt.AddSeconds(1.5), "The active time ends at the last input.");
                // The application's activity is cut to the same end as the active time.
                Assert.Equal(active.End, read["CyveTor/Applications"].Single().Activity.NewValues.GetActivityTimeInterval().End);
            }
        }

        [Fact]
        public async Task TheMonitorsReadInputAndNotificationsFromTheStandIn()
        {
            WriteState("Safari", 501, "Apple");
            using (var container = Program.BuildContainer(_data.SettingsPath))
            {
                var input = container.Resolve<IInputMonitor>();
                var hash = input.GetLastInputHash();
                await Task.Delay(TimeSpan.FromSeconds(2));
                // Without a rewrite the hash stays the same.
                Assert.Equal(hash, input.GetLastInputHash());
                WriteState("Safari", 501, "Apple");
                // A rewrite with unchanged values still changes the hash.
                Assert.NotEqual(hash, input.GetLastInputHash());

                var usage = new List<ComputerUsageType>();
                container.Resolve<IComputerUsageTypeMonitor>().ComputerUsageTypeChanged += (_, e) => usage.Add(e.State.Type);
                // In order: screens sleep, screens wake, lock, unlock, power off.
                WriteState("Safari", 501, "Apple", 0, "NSWorkspaceScreensDidSleepNotification", "NSWorkspaceScreensDidWakeNotification",
                    "com.apple.screenIsLocked", "com.apple.screenIsUnlocked", "NSWorkspaceWillPowerOffNotification");
                await TestData.WaitUntilAsync(() => usage.Count == 5);
                Assert.Equal(new[] { ComputerUsageType.Inactive, ComputerUsageType.Active, ComputerUsageType.Locked, ComputerUsageType.Unlocked, ComputerUsageType.Inactive }, usage);
            }
        }
    }
}
