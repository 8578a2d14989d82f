using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client;
using ManicTime.Client.Licensing;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V2;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.Synchronization;
using ManicTime.Client.Storage.Timelines;
using ManicTime.Client.Synchronization;
using ManicTime.Client.TagCombinations;
using ManicTime.Client.TagCombinations.ServerTagCombinations;
using ManicTime.Storage;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Client.Servers;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.SQLite;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests
{
    public class SynchronizationTests
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// One server with id "s" of type ManicTimeServer, listing the given timelines under it.
        /// </summary>
        private static object Settings(string url, params object[] timelines)
        {
            return new { servers = new[] { new { id = "s", url, serverType = "ManicTimeServer", timelines } } };
        }

        private static object Device(string schemaName) => new { schemaName, home = TimelineHome.Device };

        private static object ServerHomed(string schemaName) => new { schemaName, home = TimelineHome.Server };

        private static async Task<SystemEnvironment> CurrentEnvironmentAsync(IContainer container)
        {
            return SystemEnvironment.CreateCurrent(SystemInfo.Current, await container.Resolve<IDeviceInfoReader>().GetDeviceInfoAsync(None));
        }

        /// <summary>
        /// Group creates numbered after the given id, keys "g1", "g2"...
        /// </summary>
        private static Change[] Groups(RandomSequence after, int count, int firstEntityId = 1)
        {
            return Enumerable.Range(0, count).Select(i =>
            {
                // The lambda reassigns the captured id. The first change gets
                // RandomSequence.Create(1) when none is given, and each later one gets Next of the
                // one before. ToArray runs the chain once; enumerating it again would carry on
                // from the last id. Groups(null, 3) gives entities 1 to 3 with keys g1 to g3.
                after = after?.Next() ?? RandomSequence.Create(1);
                return Change.CreateNew(after, EntityTypes.Group, firstEntityId + i, new EntityValues(new KeyValuePair<string, object>("key", "g" + (firstEntityId + i))));
            }).ToArray();
        }

        /// <summary>
        /// What ServerSynchronizationService starts for one server timeline, behind its licence check.
        /// </summary>
        private static Task SyncAsync(IContainer container, ITimelineSynchronizerMaxChangeIdFilterProvider filter = null,
            TimelineSynchronizationDirection direction = TimelineSynchronizationDirection.Both)
        {
            // Single requires the settings to list exactly one timeline for the server.
            var server = container.Resolve<GlobalAppSettings>().GetSnapshot().GetServer();
            var serverTimeline = server.Timelines.Single();
            var factory = container.Resolve<TimelineSynchronizationFactory>();
            return container.Resolve<TimelineSynchronizationService>().SynchronizeAsync(factory.CreateRemote(server, serverTimeline),
                factory.CreateLocal(serverTimeline), factory.CreateHandler(server, serverTimeline), direction,
                1000, false, filter, () => true, None);
        }

        private static async Task<Timeline> CreateReplicaOfDeviceTimelineAsync(IContainer container)
        {
            var service = container.Resolve<ITimelineService>();
            // The timeline is created as a master. The check then turns it into a replica with a
            // private log, because the settings list its schema as device-homed under a server.
            await service.CreateTimelineAsync(CreateTimeline.Master("apps", "Applications", ChangeLogSchemas.Applications, await CurrentEnvironmentAsync(container)), None);
            await container.Resolve<TimelineMasterAndReplicaChanger>().CheckTimelinesAsync(None);
            return await service.GetTimelineAsync("apps", None);
        }

        [Fact]
        public async Task PushSendsAReplicasPrivateChangesAndMakesThemPublic()
        {
            // The server is stopped only after the container and data are disposed.
            var (server, url) = await TestData.StartSyncServerAsync();
            using (var data = new TestData(Settings(url, Device(ChangeLogSchemas.Applications.Type.Name))))
            using (var container = data.BuildClientContainer())
            {
                var service = container.Resolve<ITimelineService>();
                var timeline = await CreateReplicaOfDeviceTimelineAsync(container);
                Assert.NotNull(timeline.PrivateChangeLog);
                // Three changes, keyed g1 to g3, go into the replica's private log.
                await service.AddChangesAsync(timeline, Groups(null, 3), null, await CurrentEnvironmentAsync(container), true, None);

                // A Home server's pull-only sync sends no private changes; a push-only one does.
                await SyncAsync(container, direction: TimelineSynchronizationDirection.RemoteToLocal);
                // After the pull-only sync the private changes are still there.
                Assert.NotNull((await service.GetTimelineAsync("apps", None)).PrivateChangeLog.CommitedRange);
                await SyncAsync(container, direction: TimelineSynchronizationDirection.LocalToRemote);

                using (var client = TestData.CreateClient(container, url))
                {
                    var remote = (await client.GetChangesAsync("apps", null, 100, None)).Resource;
                    Assert.Equal(new[] { "g1", "g2", "g3" }, remote.Changes.Select(c => c.NewValues.GetValue<string>("key")));
                    timeline = await service.GetTimelineAsync("apps", None);
                    // After the push the local public head matches the server's last change, and
                    // the private log is empty.
                    Assert.Equal(remote.LastChangeId, timeline.PublicChangeLog.CommitedRange.To.Format());
                    Assert.Null(timeline.PrivateChangeLog.CommitedRange);
                }
            }

            await server.StopAsync();
        }

        [Fact]
        public async Task PullCreatesAndFillsAReplicaAndRebuildsItWhenTheLogsDiverge()
        {
            var (server, url) = await TestData.StartSyncServerAsync();
            using (var data = new TestData(Settings(url, ServerHomed(ChangeLogSchemas.Tag.Type.Name))))
            using (var container = data.BuildClientContainer())
            using (var client = TestData.CreateClient(container, url))
            {
                var service = container.Resolve<ITimelineService>();
                var tags = (await client.PublishTimelineAsync(null, null, V3TimelineSchemaResource.Create(ChangeLogSchemas.Tag.Type), null, false, None)).Resource;
                // The first post expects no last change, so it passes null. Every later post must
                // name the server's current head.
                Task<ServerHttpResponse<TimelineResource>> SendAsync(string expectedLastChangeId, Change[] changes) =>
                    client.SendChangesAsync(tags.TimelineKey, new V3ChangesPostRequestResource
                    {
                        Schema = tags.Schema,
                        ExpectedEnvironmentId = tags.HomeEnvironment.EnvironmentId,
                        ExpectedLastChangeId = expectedLastChangeId,
                        Changes = changes.Select(V3ChangeResource.Create).ToArray()
                    }, None);
                var remote = (await SendAsync(null, Groups(null, 2))).Resource;

                // The first sync creates the local replica of the server-homed timeline and pulls
                // both changes into it.
                await SyncAsync(container);
                var local = await service.GetTimelineAsync(tags.TimelineKey, None);
                Assert.NotNull(local.PrivateChangeLog);
                Assert.Equal(remote.LastChangeId, local.PublicChangeLog.CommitedRange.To.Format());

                // The local log gets a third change that the server never had.
                var diverged = Groups(local.PublicChangeLog.CommitedRange.To, 1, 3);
                await service.ImportPublicChangesAsync(local, diverged, TimelinePropertyUpdates.Empty, null, None);
                // The server gets its own third change after the same head. After the next sync
                // only the server's version may remain locally.
                remote = (await SendAsync(remote.LastChangeId, Groups(RandomSequence.Parse(remote.LastChangeId), 1, 3))).Resource;

                await SyncAsync(container);
                local = await service.GetTimelineAsync(tags.TimelineKey, None);
                Assert.Equal(remote.LastChangeId, local.PublicChangeLog.CommitedRange.To.Format());
                // The locally imported change was dropped when the replica was rebuilt.
                Assert.Empty((await service.GetChangesAsync(tags.TimelineKey, new[] { diverged[0].ChangeId }, None)).Changes);
                // Three changes means the two original ones plus the server's third.
                Assert.Equal(3, (await service.GetNewPublicChangesAsync(tags.TimelineKey, null, 10, None)).Changes.Length);
            }

            await server.StopAsync();
        }

        [Fact]
        public async Task FreeLicenceSchedulesAndSynchronizesNothing()
        {
            var (server, url) = await TestData.StartSyncServerAsync();
            using (var data = new TestData(Settings(url, Device(ChangeLogSchemas.Applications.Type.Name))))
            using (var container = data.BuildClientContainer(b => b.RegisterType<ServerSynchronizationStartupService>()))
            using (var sender = TestData.CreateSender(container))
            {
                Assert.False(License.Current.SupportsAllFeatures());
                // The server holds a tag combination list, so an empty local list shows that no
                // pull ran.
                await new ServerApiV2(sender, url).PublishTagCombinationListAsync(new[] { "a" }, None);
                var timeline = await CreateReplicaOfDeviceTimelineAsync(container);
                await container.Resolve<ITimelineService>().AddChangesAsync(timeline, Groups(null, 1), null, null, true, None);

                var syncService = container.Resolve<ServerSynchronizationService>();
                var statuses = new List<TimelineSynchronizationStatusChanged>();
                syncService.Observe().Subscribe(statuses.Add);
                // A direct sync request must publish no status events under a free licence.
                await syncService.SynchronizeAsync(container.Resolve<GlobalAppSettings>().GetSnapshot().GetServer(), () => true);
                var startup = container.Resolve<ServerSynchronizationStartupService>();
                await startup.StartAsync(None);
                var tagScheduler = container.Resolve<ServerTagCombinationListSynchronizationScheduler>();
                await tagScheduler.StartAsync(None);
                await tagScheduler.SynchronizeNowAsync(false);
                // Both schedulers would run their first sync after five seconds.
                await Task.Delay(TimeSpan.FromSeconds(6));
                await tagScheduler.StopAsync(None);
                await startup.StopAsync(None);

                // No status events, no timelines on the server and no local list together show
                // that neither the push nor the pull ran.
                Assert.Empty(statuses);
                using (var client = TestData.CreateClient(container, url))
                {
                    Assert.Empty((await client.GetTimelinesAsync(null, false, null, null, None)).Resource.Timelines);
                }

                Assert.Null(await container.Resolve<ITagCombinationListDatabase>().GetTagCombinationListAsync(ServerTagSource.TagCombinationListId, None));
            }

            await server.StopAsync();
        }

        [Fact]
        public async Task SettingsDecideWhetherADeviceTimelineIsReplicaOrMaster()
        {
            using (var data = new TestData())
            using (var container = data.BuildClientContainer(b => b.RegisterType<TimelineMasterAndReplicaChangeService>()))
            {
                var service = container.Resolve<ITimelineService>();
                await service.CreateTimelineAsync(CreateTimeline.Master("apps", "Applications", ChangeLogSchemas.Applications, await CurrentEnvironmentAsync(container)), None);
                var changeService = container.Resolve<TimelineMasterAndReplicaChangeService>();
                await changeService.StartAsync(None);

                // Listing the schema as device-homed under a server turns the existing master into
                // a replica.
                data.WriteSettings(Settings("http://127.0.0.1:1", Device(ChangeLogSchemas.Applications.Type.Name)));
                // The change service reacts to the settings file in the background, so the test
                // polls until the private log appears.
                await TestData.WaitUntilAsync(() => service.GetTimelineAsync("apps", None).Result.PrivateChangeLog != null);
                var replica = await service.GetTimelineAsync("apps", None);
                // This change goes to the private log of the replica.
                await service.AddChangesAsync(replica, Groups(null, 1), null, null, true, None);

                // With no server left in the settings, the timeline turns back into a master and
                // has no private log.
                data.WriteSettings(new { });
                await TestData.WaitUntilAsync(() => service.GetTimelineAsync("apps", None).Result.PrivateChangeLog == null);
                // The private change g1 was kept and moved into the public log, not lost.
                Assert.Equal("g1", (await service.GetNewPublicChangesAsync("apps", null, 10, None)).Changes.Single().NewValues.GetValue<string>("key"));
                await changeService.StopAsync(None);
            }
        }

        [Fact]
        public async Task IndexesFollowBothLogsAfterASave()
        {
            using (var data = new TestData())
            using (var container = data.BuildClientContainer())
            {
                // Indexes are updated in the background, so the checks below poll until they
                // settle.
                container.Resolve<ClientTimelineIndexUpdateService>().Start();
                var service = container.Resolve<ITimelineService>();
                var environment = await CurrentEnvironmentAsync(container);
                var timeline = await service.CreateTimelineAsync(CreateTimeline.Replica("tags", environment, 0, "Tags", ChangeLogSchemas.Tag, new TimelineProperty[0], environment), None);
                var group = Groups(null, 1)[0];
                // The activity refers to group 1 and takes the id that follows the group's change.
                var activity = Change.CreateNew(group.ChangeId.Next(), EntityTypes.Activity, 2, new EntityValues(new KeyValuePair<string, object>("groupId", 1)));
                timeline = await service.ImportPublicChangesAsync(timeline, new[] { group, activity }, TimelinePropertyUpdates.Empty, null, None);
                // The delete goes to the private log, while the group and activity stay public.
                var delete = activity.CreateDelete(activity.ChangeId.Next());
                timeline = await service.AddChangesAsync(timeline, new[] { delete }, null, null, true, None);

                using (var connection = new SqliteConnection(SQLiteHelper.CreateConnectionString(System.IO.Path.Combine(data.DataDir, "ManicTimeCore.db"))))
                {
                    connection.Open();
                    string Query(string sql)
                    {
                        var command = connection.CreateCommand();
                        command.CommandText = sql;
                        return Convert.ToString(command.ExecuteScalar());
                    }

                    var indexed = $"select group_concat(IndexName || '=' || Sequence) from (select * from ChangeLogIndex where ChangeLogKey in ('{timeline.PublicChangeLogKey}', '{timeline.PrivateChangeLogKey}') order by IndexName)";
                    // Three indexes stop at the public head, sequence 2.
                    // EntityChangeByEntityTypeAndId reaches 3, the private delete.
                    await TestData.WaitUntilAsync(() => Query(indexed) == "EntityChangeByEntityId=2,EntityChangeByEntityTypeAndId=3,EntityKey=2,EntityReferenceCount=2");
                    Assert.Equal("1", Query($"select EntityId from IndexEntityKey where ChangeLogKey = '{timeline.PublicChangeLogKey}' and EntityKey = 'g1'"));
                    // The count comes from the public log, where the activity still refers to
                    // group 1. The private delete does not lower it.
                    Assert.Equal("1", Query($"select Count from IndexEntityReferenceCount where ChangeLogKey = '{timeline.PublicChangeLogKey}' and EntityId = 1"));
                    // The delete is indexed under the private log's key, not the public one.
                    Assert.Equal(delete.ChangeId.Format(), Query($"select ChangeId from IndexEntityChangeByEntityTypeAndId where ChangeLogKey = '{timeline.PrivateChangeLogKey}'"));
                }
            }
        }

        [Fact]
        public async Task TagCombinationListFollowsTheServer()
        {
            var (server, url) = await TestData.StartSyncServerAsync();
            using (var data = new TestData(Settings(url)))
            using (var container = data.BuildClientContainer())
            using (var sender = TestData.CreateSender(container))
            {
                var serverApi = new ServerApiV2(sender, url);
                var sync = container.Resolve<ServerTagCombinationListSynchronizationService>();
                var database = container.Resolve<ITagCombinationListDatabase>();
                var cache = container.Resolve<TagCombinationListCache>();
                // Before any sync the cache holds no lists.
                Assert.Empty(await cache.RefreshCacheIfStaleAsync(TimeSpan.FromHours(1), None));
                Task<TagCombinationList> GetAsync() => database.GetTagCombinationListAsync(ServerTagSource.TagCombinationListId, None);
                // A call made just as a sync ends can get that finished sync back: wait for a new one.
                async Task SynchronizeAsync()
                {
                    Task task;
                    while ((task = sync.SynchronizeAsync()).IsCompleted)
                    {
                        await Task.Delay(10);
                    }

                    await task;
                }

                // The comma list becomes tags a and B. The later "b" is dropped as a
                // case-insensitive repeat of "B".
                var published = await serverApi.PublishTagCombinationListAsync(new[] { "a, B, b" }, None);
                await SynchronizeAsync();
                var created = await GetAsync();
                // The server's ETag is stored as the list's cache timestamp.
                Assert.Equal(published.ETag, created.CacheTimestamp);
                Assert.Equal(new[] { "a", "B" }, created.TagCombinations.Single().Tags);
                // The cache is refreshed in the background, so the test waits for it to catch up
                // with the stored list.
                await TestData.WaitUntilAsync(() => cache.TagCombinationLists.SingleOrDefault()?.Timestamp?.Equals(created.Timestamp) == true);

                published = await serverApi.PublishTagCombinationListAsync(new[] { "c" }, None);
                await SynchronizeAsync();
                var updated = await GetAsync();
                Assert.Equal(published.ETag, updated.CacheTimestamp);
                // Each stored change moves the timestamp exactly one Next forward.
                Assert.Equal(created.Timestamp.Next().Sequence, updated.Timestamp.Sequence);

                // Not modified: the list stays as it is.
                await SynchronizeAsync();
                Assert.Equal(updated.Timestamp, (await GetAsync()).Timestamp);
                await TestData.WaitUntilAsync(() => cache.TagCombinationLists.SingleOrDefault()?.Timestamp?.Equals(updated.Timestamp) == true);

                // Sync paused: the list stays.
                data.WriteSettings(new { servers = new[] { new { id = "s", url, serverType = "ManicTimeServer", isSyncPaused = true } } });
                // The settings are reloaded asynchronously, so the test waits for the paused flag
                // before syncing.
                await TestData.WaitUntilAsync(() => container.Resolve<GlobalAppSettings>().GetSnapshot().GetServer().IsSyncPaused);
                await SynchronizeAsync();
                Assert.Equal(updated.Timestamp, (await GetAsync()).Timestamp);

                // No server any more: the list is deleted.
                data.WriteSettings(new { });
                // The test waits until the server has gone from the reloaded settings.
                await TestData.WaitUntilAsync(() => container.Resolve<GlobalAppSettings>().GetSnapshot().GetServer() == null);
                await SynchronizeAsync();
                Assert.Null(await GetAsync());
                await TestData.WaitUntilAsync(() => cache.TagCombinationLists.Length == 0);
            }

            await server.StopAsync();
        }

        [Fact]
        public async Task PublicHeadIsCheckedBeforeImportOrPrepare()
        {
            using (var data = new TestData())
            using (var container = data.BuildClientContainer())
            {
                var environment = await CurrentEnvironmentAsync(container);
                var local = container.Resolve<ILocalTimelineSynchronizationDatabase>();
                await local.CreateTimelineReplicaAsync("tags", "Tags", ChangeLogSchemas.Tag.Type, environment, null, None);
                var changes = Groups(null, 2);
                // The value 7 is stored as the timeline's last master change sequence, and the
                // public head becomes the last added change.
                var state = await local.AddPublicChangesAsync("tags", null, changes, 7, None);
                Assert.Equal(changes[1].ChangeId, state.LastPublicChangeId);
                Assert.Equal(7, (await container.Resolve<ITimelineService>().GetTimelineAsync("tags", None)).GetLastMasterChangeSequence());

                // The caller expects the first change as the head, but the head is the second one,
                // so the add is refused.
                await Assert.ThrowsAsync<DBConcurrencyException>(() => local.AddPublicChangesAsync("tags", changes[0].ChangeId, Groups(changes[1].ChangeId, 1, 3), null, None));
                // An expected head of null no longer matches, so preparing private changes is
                // refused too.
                await Assert.ThrowsAsync<DBConcurrencyException>(() => local.PrepareAndGetPrivateChangesAsync("tags", null, 10, None));
                // An id the log does not hold yields null, not an empty result.
                Assert.Null(await local.GetNewPublicChangesAsync("tags", RandomSequence.Create(1), 10, None));
            }
        }

        [Fact]
        public async Task PrivateChangesAreRenumberedAfterTheHeadAndDroppedOncePublished()
        {
            using (var data = new TestData())
            using (var container = data.BuildClientContainer())
            {
                var service = container.Resolve<ITimelineService>();
                var environment = await CurrentEnvironmentAsync(container);
                var timeline = await service.CreateTimelineAsync(CreateTimeline.Replica("tags", environment, 0, "Tags", ChangeLogSchemas.Tag, new TimelineProperty[0], environment), None);
                // Three private changes keyed g1 to g3.
                var privateChanges = Groups(null, 3);
                timeline = await service.AddChangesAsync(timeline, privateChanges, null, null, true, None);

                // Another device's change becomes public first: the private ones move after it.
                timeline = await service.ImportPublicChangesAsync(timeline, Groups(null, 1, 9), TimelinePropertyUpdates.Empty, null, None);
                // Only two are prepared. They follow public head 1 (g9), so they are renumbered to
                // sequences 2 and 3.
                var prepared = await service.PrepareAndGetPrivateChangesAsync(timeline, 2, None);
                Assert.Equal(new[] { 2, 3 }, prepared.Changes.Select(c => c.ChangeId.Sequence));
                Assert.Equal(new[] { "g1", "g2" }, prepared.Changes.Select(c => c.NewValues.GetValue<string>("key")));
                // The private log now continues from the public head.
                Assert.Equal(prepared.Timeline.PublicChangeLog.CommitedRange.To, prepared.Timeline.PrivateChangeLog.ContinuesFrom);
                // Preparing also saves the timeline, so its stored timestamp matches the one
                // returned.
                Assert.Equal(prepared.Timeline.Timestamp, (await service.GetTimelineAsync("tags", None)).Timestamp);

                // Publishing the first two drops them from the private log.
                timeline = await service.ImportPublicChangesAsync(prepared.Timeline, prepared.Changes, TimelinePropertyUpdates.Empty, null, None);
                var remaining = await service.PrepareAndGetPrivateChangesAsync(timeline, 10, None);
                Assert.Equal(new[] { "g3" }, remaining.Changes.Select(c => c.NewValues.GetValue<string>("key")));
                // The remaining change, g3, follows the new public head of 3 and becomes sequence
                // 4.
                Assert.Equal(4, remaining.Changes.Single().ChangeId.Sequence);
            }
        }

        [Fact]
        public async Task FilterCapsThePushAndGarbageCollectionBeyondTheLocalHeadStopsThePull()
        {
            var (server, url) = await TestData.StartSyncServerAsync();
            using (var data = new TestData(Settings(url, Device(ChangeLogSchemas.Applications.Type.Name))))
            using (var container = data.BuildClientContainer())
            {
                var service = container.Resolve<ITimelineService>();
                await service.AddChangesAsync(await CreateReplicaOfDeviceTimelineAsync(container), Groups(null, 3), null, null, true, None);

                // The filter stops the push at sequence 2, so the third change stays private.
                await SyncAsync(container, new MaxChangeIdFilter(2));
                var timeline = await service.GetTimelineAsync("apps", None);
                Assert.Equal(2, timeline.PublicChangeLog.CommitedRange.To.Sequence);
                Assert.Equal(3, timeline.PrivateChangeLog.CommitedRange.To.Sequence);

                var local = container.Resolve<ILocalTimelineSynchronizationDatabase>();
                var localState = await local.GetTimelineStateAsync("apps", None);
                // The remote state is built by hand with sequences 9 and 5, both past the local
                // public head of 2. FixedStates returns it without asking a remote, so the remote
                // passed below is null.
                var remoteState = new TimelineSynchronizationState("apps", "Applications", localState.HomeEnvironment, localState.SchemaType,
                    RandomSequence.Create(9), false, RandomSequence.Create(5), true);
                var error = await Assert.ThrowsAsync<TimelineSynchronizationException>(() => container.Resolve<TimelineSynchronizationService>().SynchronizeAsync(
                    null, local, new FixedStates(new TimelineSynchronizationStates(localState, remoteState)), TimelineSynchronizationDirection.Both, 1000, false, null, () => true, None));
                Assert.Contains("garbage collected", error.Message);
            }

            await server.StopAsync();
        }

        /// <summary>
        /// Returns the last change at or below the cap and always stops the push. Last throws if no
        /// change is at or below the cap.
        /// </summary>
        private class MaxChangeIdFilter : ITimelineSynchronizerMaxChangeIdFilterProvider
        {
            private readonly int _maxSequence;

            public MaxChangeIdFilter(int maxSequence)
            {
                _maxSequence = maxSequence;
            }

            public RandomSequence GetMaxChangeId(Change[] changes, out bool stop)
            {
                stop = true;
                return changes.Last(c => c.ChangeId.Sequence <= _maxSequence).ChangeId;
            }
        }

        /// <summary>
        /// Hands the sync fixed states instead of reading them from either side. Returning false
        /// from the exception handler lets the sync error reach the caller.
        /// </summary>
        private class FixedStates : ITimelineSynchronizationStateHandler
        {
            private readonly TimelineSynchronizationStates _states;

            public FixedStates(TimelineSynchronizationStates states)
            {
                _states = states;
            }

            public Task<TimelineSynchronizationStates> InitializeStatesAsync(ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote, CancellationToken cancellationToken)
            {
                return Task.FromResult(_states);
            }

            public Task<bool> HandleSynchronizationExceptionAsync(Exception exception, ILocalTimelineSynchronizationDatabase local, IRemoteTimelineSynchronizationDatabase remote,
                TimelineSynchronizationStates states, CancellationToken cancellationToken)
            {
                return Task.FromResult(false);
            }
        }
    }
}
