/*
 * Builds the parts of one server timeline synchronization from shared services: a local store, a
 * remote store over HTTP, and a state handler chosen by where the timeline's home is. The factory
 * keeps only the injected services. Each call returns a new object, and the server and timeline
 * settings are supplied per call.
 */
using System;
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Storage.Synchronization;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using SettingsServer = ManicTime.Client.Synchronization.SettingsServer;
using SettingsServerTimeline = ManicTime.Client.Synchronization.SettingsServerTimeline;
using TimelineHome = ManicTime.Client.Synchronization.TimelineHome;
using WebRemoteTimelineSynchronizationDatabase = ManicTime.Client.Synchronization.WebRemoteTimelineSynchronizationDatabase;

namespace ManicTime.Client.Storage.Synchronization
{
    public class TimelineSynchronizationFactory
    {
        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly ITimelineCache _timelineCache;
        private readonly IDeviceInfoReader _deviceInfoReader;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

        public TimelineSynchronizationFactory(
            ITimelineService timelineService,
            TimelineLockService timelineLockService,
            ITimelineCache timelineCache,
            IDeviceInfoReader deviceInfoReader,
            ServerHttpClientFactory serverHttpClientFactory,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _timelineCache = timelineCache;
            _deviceInfoReader = deviceInfoReader;
            _serverHttpClientFactory = serverHttpClientFactory;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        }

        public ILocalTimelineSynchronizationDatabase CreateLocal(SettingsServerTimeline settingsServerTimeline)
        {
            // The local store is built only from the factory's shared services.
            return new LocalTimelineSynchronizationDatabase(_timelineService,
                                                            _timelineLockService,
                                                            _deviceInfoReader,
                                                            _timelineEnvironmentDatabase);
        }

        public IRemoteTimelineSynchronizationDatabase CreateRemote(SettingsServer server, SettingsServerTimeline timeline)
        {
            // Each remote store gets the server's URL, credentials and default request headers
            // through the shared HTTP client factory.
            return new WebRemoteTimelineSynchronizationDatabase(_serverHttpClientFactory, server.Url, server.Credentials, server.DefaultRequestHeaders);
        }

        /// <summary>
        /// Device home gets DeviceTimelineSynchronizationStateHandler and Server home gets
        /// ServerTimelineSynchronizationStateHandler, both built with the same arguments. Any other
        /// home value throws ArgumentOutOfRangeException.
        /// </summary>
        public ITimelineSynchronizationStateHandler CreateHandler(SettingsServer server, SettingsServerTimeline settingsServerTimeline)
        {
            if (settingsServerTimeline.Home == TimelineHome.Device)
            {
                return new DeviceTimelineSynchronizationStateHandler(
                    _timelineCache,
                    _deviceInfoReader,
                    server,
                    settingsServerTimeline);
            }
            else if (settingsServerTimeline.Home == TimelineHome.Server)
            {
                return new ServerTimelineSynchronizationStateHandler(
                    _timelineCache,
                    _deviceInfoReader,
                    server,
                    settingsServerTimeline);
            }
            else
            {
                throw new ArgumentOutOfRangeException($"Invalid timeline home: '{settingsServerTimeline.Home}'");
            }
        }
    }
}
