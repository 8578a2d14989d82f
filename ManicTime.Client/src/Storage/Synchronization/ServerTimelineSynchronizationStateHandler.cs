/*
 * Sets up and repairs synchronization state for timelines whose home is the server, where the
 * device keeps a replica of a server master. It finds or creates the master, finds the matching
 * local replica, and replaces the replica if its key no longer matches the master. On
 * synchronization errors it deletes the local replica so the next setup rebuilds it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.Storage.Synchronization;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using SettingsServer = ManicTime.Client.Synchronization.SettingsServer;
using SettingsServerTimeline = ManicTime.Client.Synchronization.SettingsServerTimeline;
using SettingsServerType = ManicTime.Client.Synchronization.SettingsServerType;
using TimelineExtensions = ManicTime.Client.Synchronization.TimelineExtensions;
using TimelineHome = ManicTime.Client.Synchronization.TimelineHome;

namespace ManicTime.Client.Storage.Synchronization
{
    public class ServerTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly SettingsServer _server;
        private readonly SettingsServerTimeline _settingsServerTimeline;

        public ServerTimelineSynchronizationStateHandler(
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            SettingsServer server,
            SettingsServerTimeline settingsServerTimeline)
        {
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _server = server;
            _settingsServerTimeline = settingsServerTimeline;
        }

        public async Task<TimelineSynchronizationStates> InitializeStatesAsync(
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            CancellationToken cancellationToken)
        {
            // Single throws when no schema, or more than one, has the configured name.
            var schema = ChangeLogSchemas.All.Single(s => s.Type.Name == _settingsServerTimeline.SchemaName);

            var remoteState = await remote.GetServerTimelineStateAsync(schema.Type.Name, cancellationToken)
                                          .ConfigureAwait(false);

            // A missing master is created with a null key and name. It is read-only only when the
            // server type is ManicTimeServer, and existing data is not overwritten.
            remoteState = remoteState ?? await remote.CreateTimelineMasterAsync(null,
                                                                                null,
                                                                                schema.Type,
                                                                                _server.ServerType == SettingsServerType.ManicTimeServer,
                                                                                false,
                                                                                cancellationToken)
                                                     .ConfigureAwait(false);

            // The device's environment id marks timelines owned by this device. Those are excluded
            // below, because a server-home replica comes from elsewhere.
            var deviceEnvironmentId = (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false))
                .EnvironmentId;
            // Takes the first cached timeline that is not this device's own and that the server
            // timeline setting includes with home Server. If none qualifies, no local state is
            // read.
            var replicaTimeline = _timelineCache.Timelines
                                               .FirstOrDefault(t => t.EnvironmentId != deviceEnvironmentId
                                                                    && TimelineExtensions.IsIncludedByServerTimeline(t, TimelineHome.Server, _settingsServerTimeline));
            var localState = replicaTimeline == null ? null : await local.GetTimelineStateAsync(replicaTimeline.TimelineKey, cancellationToken).ConfigureAwait(false);

            // A replica whose key differs from the master's (for example, after the master was
            // recreated) is deleted, then rebuilt below.
            if (localState != null && localState.TimelineKey != remoteState.TimelineKey)
            {
                await local.DeleteTimelineAsync(replicaTimeline.TimelineKey, "Timeline key changed", cancellationToken).ConfigureAwait(false);
                localState = null;
            }

            // Reached when no replica was found, it was just deleted, or its state read back null.
            // The new replica copies the remote key, name, schema, home environment and last
            // public change sequence.
            localState = localState ?? await local.CreateTimelineReplicaAsync(remoteState.TimelineKey,
                                                                              remoteState.TimelineName,
                                                                              remoteState.SchemaType,
                                                                              remoteState.HomeEnvironment,
                                                                              remoteState.LastPublicChangeId?.Sequence,
                                                                              cancellationToken)
                                                  .ConfigureAwait(false);

            return new TimelineSynchronizationStates(localState, remoteState);
        }

        public async Task<bool> HandleSynchronizationExceptionAsync(
            Exception exception,
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states,
            CancellationToken cancellationToken)
        {
            // A missing timeline is reported as handled without changing anything.
            if (exception is TimelineNotFoundException)
            {
                return true;
            }

            if (exception is TimelineSynchronizationException)
            {
                // Force update to reinitialize state.

                if (states.Local != null)
                {
                    // Deleting the local replica makes the next InitializeStatesAsync find none
                    // and create a fresh one from the master. The exception message is recorded as
                    // the reason.
                    await local.DeleteTimelineAsync(states.Local.TimelineKey,
                                                    exception.Message,
                                                    cancellationToken).ConfigureAwait(false);
                }
                return true;
            }

            // Any other exception is left to the caller.
            return false;
        }
    }
}
