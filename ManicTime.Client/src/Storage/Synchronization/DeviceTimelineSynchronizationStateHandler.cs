/*
 * Picks the local timeline that belongs to the current device and pairs it with its remote
 * counterpart for synchronization. The device's environment id selects the cached timeline, and a
 * server-timeline setting filters it. If no local state exists, nothing is synchronized. A missing
 * remote timeline is created as a master from the local state's key, name and schema. During
 * synchronization, only a RemoteTimelineNotFoundException is reported as handled, through the
 * boolean result.
 */
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines.Caching;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Synchronization
{
    public class DeviceTimelineSynchronizationStateHandler : ITimelineSynchronizationStateHandler
    {
        private readonly ITimelineCache _timelineCache;

        private readonly IDeviceInfoReader _deviceInfoReader;

        private readonly SettingsServer _server;

        private readonly SettingsServerTimeline _settingsServerTimeline;

        public DeviceTimelineSynchronizationStateHandler(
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
            // Takes the environment id of the device running the client, which identifies its own
            // timeline.
            var deviceEnvironmentId = (await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false)).EnvironmentId;
            // Takes the first cached timeline from this environment that the device-home settings
            // include, so at most one timeline is synchronized per call.
            var timeline = _timelineCache.Timelines.FirstOrDefault(t =>
                t.EnvironmentId == deviceEnvironmentId &&
                t.IsIncludedByServerTimeline(TimelineHome.Device, _settingsServerTimeline));

            // Local state is read only when a matching timeline exists; both "no timeline" and "no
            // local state" end as null.
            var localState = timeline != null
                ? await local.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false)
                : null;
            // Returning null tells the caller there is nothing to synchronize.
            if (localState == null)
            {
                return null;
            }

            // Uses the existing remote timeline when found; otherwise a new master is created from
            // the local state.
            var remoteState = await remote.GetTimelineStateAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false)
                ?? await remote.CreateTimelineMasterAsync(
                    localState.TimelineKey,
                    localState.TimelineName,
                    localState.SchemaType,
                    _server.ServerType == SettingsServerType.ManicTimeServer,
                    false,
                    cancellationToken).ConfigureAwait(false);

            return new TimelineSynchronizationStates(localState, remoteState);
        }

        public Task<bool> HandleSynchronizationExceptionAsync(
            Exception exception,
            ILocalTimelineSynchronizationDatabase local,
            IRemoteTimelineSynchronizationDatabase remote,
            TimelineSynchronizationStates states,
            CancellationToken cancellationToken)
        {
            // Returns true only for RemoteTimelineNotFoundException; any other exception yields
            // false.
            return Task.FromResult(exception is RemoteTimelineNotFoundException);
        }
    }
}
