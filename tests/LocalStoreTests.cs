using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using ManicTime.Client.Synchronization;
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using ManicTime.Client.Tracker.Storage.LocalStoreWriting;
using ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting;
using ManicTime.Client.Tracker.TimelineCommandGenerators;
using ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Xunit;

namespace Tests
{
    public class LocalStoreTests
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// Every event time is T0 plus whole seconds, so the asserted intervals compare exactly.
        /// </summary>
        private static readonly DateTimeOffset T0 = new DateTimeOffset(2026, 12, 14, 9, 0, 0, TimeSpan.FromHours(1));

        /// <summary>
        /// Start and Stop do nothing, so the writer sees only the events a test pushes through
        /// Events.
        /// </summary>
        private class Tracker : IEventTracker
        {
            public Subject<TrackerEvent> Events { get; } = new Subject<TrackerEvent>();

            public IObservable<TrackerEvent> Observe() => Events;

            public void Start()
            {
            }

            public void Stop()
            {
            }
        }

        /// <summary>
        /// The tracker is registered as IEventTracker, so the writer observes this test's subject.
        /// </summary>
        private static IContainer BuildContainer(TestData data, Tracker tracker)
        {
            return data.BuildClientContainer(b =>
            {
                b.RegisterModule<LocalStoreWritingModule>();
                b.RegisterType<AggregateTimelineCommandGenerator>().SingleInstance();
                b.RegisterType<ApplicationGroupValueProvider>().SingleInstance();
                b.RegisterType<DocumentGroupValueProvider>().SingleInstance();
                b.RegisterInstance(tracker).As<IEventTracker>();
            });
        }

        /// <summary>
        /// Every event has pid 1 and the bundle path /Applications/{name}.app, from which the group
        /// key "Mail.app" comes. A host adds a WebSite document grouped by that host.
        /// </summary>
        private static ApplicationTrackerEvent App(int second, string name, string title, string host = null)
        {
            return new ApplicationTrackerEvent(T0.AddSeconds(second), new ActiveProcess(1, name, null, $"/Applications/{name}.app", null, name, null, null, null, null),
                title, host == null ? null : new DocumentInfo { DocumentGroupName = host, DocumentName = $"https://{host}/", DocumentType = "WebSite" });
        }

        private static (DateTimeOffset, DateTimeOffset) Interval(Change change)
        {
            var interval = change.NewValues.GetActivityTimeInterval();
            return (interval.Start, interval.End);
        }

        [Fact]
        public async Task EventsBecomeActivitiesAndGroupsInTheThreeTimelines()
        {
            var tracker = new Tracker();
            using (var data = new TestData())
            using (var container = BuildContainer(data, tracker))
            {
                var writer = container.Resolve<LocalStoreTimelineWriter>();
                writer.Start(true);
                new[] { App(0, "Mail", "Inbox"), App(1, "Mail", "Inbox"), App(2, "Browser", "News", "example.com"), App(3, "Browser", "News", "example.com") }
                    .ToList().ForEach(tracker.Events.OnNext);
                await writer.FlushAsync(TimeSpan.Zero, None);

                var activities = await TestData.ReadLiveAsync(container);
                var groups = await TestData.ReadLiveAsync(container, EntityTypes.Group);
                var applications = activities["CyveTor/Applications"];
                // Each activity ends where the next begins: Inbox runs 0 to 1 s, News 1 to 3 s,
                // and News ends at the last event, 3 s.
                Assert.Equal(new[] { "Inbox", "News" }, applications.Select(a => a.NewValues.GetValue<string>("name")));
                Assert.Equal((T0, T0.AddSeconds(1)), Interval(applications[0]));
                Assert.Equal((T0.AddSeconds(1), T0.AddSeconds(3)), Interval(applications[1]));
                Assert.Equal(new[] { "Mail.app", "Browser.app" }, groups["CyveTor/Applications"].Select(g => g.NewValues.GetValue<string>("key")));
                // Each activity's groupId matches, in order, the group written for its
                // application.
                Assert.Equal(applications.Select(a => a.NewValues.GetValue<int>("groupId")), groups["CyveTor/Applications"].Select(g => g.EntityId));

                var document = activities["CyveTor/Documents"].Single();
                // The document hangs under the browser activity through parentId.
                Assert.Equal(applications[1].EntityId, document.NewValues.GetValue<int>("parentId"));
                Assert.Equal("example.com", groups["CyveTor/Documents"].Single().NewValues.GetValue<string>("key"));
                // Computer usage spans all four events, 0 to 3 s.
                Assert.Equal((T0, T0.AddSeconds(3)), Interval(activities["CyveTor/ComputerUsage"].Single()));
                await writer.StopAsync(None);
            }
        }

        [Fact]
        public async Task AContinuedActivityIsExtendedAndIdlenessCutsActivitiesBack()
        {
            var tracker = new Tracker();
            using (var data = new TestData())
            using (var container = BuildContainer(data, tracker))
            {
                var writer = container.Resolve<LocalStoreTimelineWriter>();
                writer.Start(true);
                new[] { App(0, "Mail", "Inbox"), App(2, "Mail", "Inbox") }.ToList().ForEach(tracker.Events.OnNext);
                await writer.FlushAsync(TimeSpan.Zero, None);
                tracker.Events.OnNext(App(4, "Mail", "Inbox"));
                await writer.FlushAsync(TimeSpan.Zero, None);
                // The same application and title at 0, 2 and 4 s extend one activity to 4 s,
                // across two flushes.
                Assert.Equal((T0, T0.AddSeconds(4)), Interval((await TestData.ReadLiveAsync(container))["CyveTor/Applications"].Single()));

                // The last input was at 5 s: the editor's activity is cut back to it.
                new TrackerEvent[] { App(6, "Editor", "a.txt"), App(8, "Editor", "a.txt"), new ComputerUsageTrackerEvent(T0.AddSeconds(5), ComputerUsageType.Inactive, "Idle") }
                    .ToList().ForEach(tracker.Events.OnNext);
                await writer.FlushAsync(TimeSpan.Zero, None);
                // The shell's activity began after the last input: it is deleted.
                new TrackerEvent[] { App(20, "Shell", "bash"), App(21, "Shell", "bash"), new ComputerUsageTrackerEvent(T0.AddSeconds(19), ComputerUsageType.Inactive, "Idle") }
                    .ToList().ForEach(tracker.Events.OnNext);
                await writer.FlushAsync(TimeSpan.Zero, None);

                var activities = await TestData.ReadLiveAsync(container);
                // The editor's activity starts where Mail's ended, 4 s, and is cut to the last
                // input, 5 s. The shell leaves nothing.
                Assert.Equal(new[] { (T0, T0.AddSeconds(4)), (T0.AddSeconds(4), T0.AddSeconds(5)) }, activities["CyveTor/Applications"].Select(Interval));
                var usage = activities["CyveTor/ComputerUsage"];
                Assert.Equal((T0, T0.AddSeconds(5)), Interval(usage[0]));
                // Active usage ends at the last input, 5 s, and is followed by inactive usage.
                Assert.Equal(new[] { true, false }, usage.Take(2).Select(u => u.NewValues.GetValue<bool>("isActive")));
                await writer.StopAsync(None);
            }
        }

        [Fact]
        public async Task AFailedCommitIsRetriedWithoutWritingTwice()
        {
            var tracker = new Tracker();
            using (var data = new TestData())
            using (var container = BuildContainer(data, tracker))
            {
                var writer = container.Resolve<LocalStoreTimelineWriter>();
                writer.Start(true);
                // Only the first save of the applications timeline fails; the retry must then
                // succeed.
                var fail = true;
                // The first save is stored, then the failure reaches the writer.
                container.Resolve<IObservable<TimelineSavedEvent>>().Subscribe(e =>
                {
                    // TimelineBeforeSave may be null, and only the applications timeline is made
                    // to fail.
                    if (fail && e.TimelineBeforeSave?.Schema.Type.Name == "CyveTor/Applications")
                    {
                        fail = false;
                        throw new IOException("Commit failed");
                    }
                });
                new[] { App(0, "Mail", "Inbox"), App(1, "Editor", "a.txt"), App(2, "Editor", "a.txt") }.ToList().ForEach(tracker.Events.OnNext);
                // The failing flush surfaces the exception to its caller.
                await Assert.ThrowsAsync<IOException>(() => writer.FlushAsync(TimeSpan.Zero, None));
                await writer.FlushAsync(TimeSpan.Zero, None);

                var timeline = (await container.Resolve<TrackerTimelineService>().EnsureTimelinesExistAsync(None))[0];
                var changes = (await container.Resolve<ITimelineService>().GetNewChangesAsync(timeline.TimelineKey, null, 1000, None)).Changes;
                // A retry that stored its changes a second time would give more than four.
                Assert.Equal(4, changes.Length);
                Assert.Equal(new[] { "Inbox", "a.txt" }, (await TestData.ReadLiveAsync(container))["CyveTor/Applications"].Select(a => a.NewValues.GetValue<string>("name")));
                await writer.StopAsync(None);
            }
        }

        [Fact]
        public async Task ManyEventsAreWrittenInBatchesAndLoggedWhenTheLogIsOn()
        {
            // A maximum log size of 1 turns the log on; 0 turns it off.
            foreach (var maxLogSize in new[] { 1, 0 })
            {
                var tracker = new Tracker();
                using (var data = new TestData(new Dictionary<string, object> { { "tracking.localStore.maxLogSize", maxLogSize } }))
                {
                    using (var container = BuildContainer(data, tracker))
                    {
                        var writer = container.Resolve<LocalStoreTimelineWriter>();
                        writer.Start(true);
                        // 2500 events, with the name changing every 100 (App0 to App24) and the
                        // title fixed, give 25 activities.
                        Enumerable.Range(0, 2500).Select(i => App(i, "App" + i / 100, "Window")).ToList().ForEach(tracker.Events.OnNext);
                        await writer.FlushAsync(TimeSpan.Zero, None);
                        Assert.Equal(25, (await TestData.ReadLiveAsync(container))["CyveTor/Applications"].Length);
                        await writer.StopAsync(None);
                    }

                    var log = Path.Combine(data.DataDir, "Logs", "ManicTimeLocalStore.log");
                    if (maxLogSize == 0)
                    {
                        // With the log off no file is written, and the log checks that follow are
                        // skipped.
                        Assert.False(File.Exists(log));
                        continue;
                    }

                    // The log is written in the background; StopLogEntry marks its end.
                    await TestData.WaitUntilAsync(() => File.Exists(log) && File.ReadAllText(log).Contains("StopLogEntry"));
                    var lines = File.ReadAllLines(log);
                    // The 2500 events are written in three batches.
                    Assert.Equal(3, lines.Count(l => l.Contains("\tEventBatchCreated\t")));
                    Assert.Contains(lines, l => l.Contains("\tStartLogEntry\t"));
                    Assert.Contains(lines, l => l.Contains("\tChangeBatchCommited\t"));
                }
            }
        }

        [Fact]
        public async Task CommitsAskForNoSyncUnderTheFreeLicence()
        {
            var (server, url) = await TestData.StartSyncServerAsync();
            var tracker = new Tracker();
            // The server holds the applications timeline at home on this device.
            using (var data = new TestData(new { servers = new[] { new { id = "s", url, serverType = "ManicTimeServer", timelines = new[] { new { schemaName = "CyveTor/Applications", home = "Device" } } } } }))
            using (var container = BuildContainer(data, tracker))
            {
                var statuses = new List<TimelineSynchronizationStatusChanged>();
                container.Resolve<ServerSynchronizationService>().Observe().Subscribe(statuses.Add);
                await container.Resolve<ServerSynchronizationScheduler>().StartAsync(None);
                var scheduler = container.Resolve<LocalStoreServerSynchronizationScheduler>();
                scheduler.Start();
                var writer = container.Resolve<LocalStoreTimelineWriter>();
                var commits = 0;
                writer.ObserveCommits().Subscribe(_ => commits++);
                writer.Start(true);
                tracker.Events.OnNext(App(0, "Mail", "Inbox"));
                await writer.FlushAsync(TimeSpan.Zero, None);
                Assert.True(commits > 0);

                // A sync asked for would start three seconds after the commit.
                await Task.Delay(TimeSpan.FromSeconds(5));
                // No synchronization was started, and the server got no timeline.
                Assert.Empty(statuses);
                using (var client = TestData.CreateClient(container, url))
                {
                    Assert.Empty((await client.GetTimelinesAsync(null, false, null, null, None)).Resource.Timelines);
                }

                scheduler.Stop();
                await container.Resolve<ServerSynchronizationScheduler>().StopAsync(None);
                await writer.StopAsync(None);
            }

            await server.StopAsync();
        }
    }
}
