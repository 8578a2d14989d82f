/*
 * Switches this device's own timelines between master and replica to match the server timelines in
 * the settings. A replica (non-null PrivateChangeLog) that no server timeline includes becomes
 * master. A master that some server timeline includes becomes replica. CheckTimelinesAsync holds
 * an async lock so runs never overlap. It then repeatedly picks one candidate from the cache,
 * locks it for update, checks it again on the locked copy, and converts it, returning once no
 * candidate is left.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;

namespace ManicTime.Client.Synchronization
{
	public class TimelineMasterAndReplicaChanger
	{
		private readonly GlobalAppSettings m_AppSettings;

		private readonly ITimelineCache m_TimelineCache;

		private readonly ITimelineService m_TimelineService;

		private readonly TimelineLockService m_TimelineLockService;

		private readonly IDeviceInfoReader m_DeviceInfoReader;

		private readonly AsyncLock m_AsyncLock = new AsyncLock();

		public TimelineMasterAndReplicaChanger(
			GlobalAppSettings appSettings,
			ITimelineCache timelineCache,
			ITimelineService timelineService,
			TimelineLockService timelineLockService,
			IDeviceInfoReader deviceInfoReader)
		{
			m_AppSettings = appSettings;
			m_TimelineCache = timelineCache;
			m_TimelineService = timelineService;
			m_TimelineLockService = timelineLockService;
			m_DeviceInfoReader = deviceInfoReader;
		}

		public async Task CheckTimelinesAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			using (await m_AsyncLock.LockAsync(cancellationToken).ConfigureAwait(false))
			{
				// Device info is read once per run, blocking on .Result with no cancellation.
				string deviceEnvironmentId = m_DeviceInfoReader.GetDeviceInfoAsync(CancellationToken.None).Result.EnvironmentId;

				while (true)
				{
					// The settings snapshot is re-read on every pass. With no server or no
					// timelines, the array is empty, so every own replica qualifies for master and
					// none for replica.
					SettingsServerTimeline[] serverTimelines = m_AppSettings.GetSnapshot().GetServer()?.Timelines ?? new SettingsServerTimeline[0];

					Timeline timelineToMaster = m_TimelineCache.Timelines.FirstOrDefault(t => ShouldChangeToMaster(t, deviceEnvironmentId, serverTimelines));
					// Master candidates take priority; a replica candidate is only searched for
					// when no timeline needs to become master.
					Timeline timelineToReplica = timelineToMaster == null
						? m_TimelineCache.Timelines.FirstOrDefault(t => ShouldChangeToReplica(t, deviceEnvironmentId, serverTimelines))
						: null;

					if (timelineToMaster == null && timelineToReplica == null)
					{
						return;
					}

					// The lock waits up to 5 seconds. The conditions are checked again on the
					// locked timeline because the cached copy may be out of date. The locked
					// timeline's timestamp is then passed to the change call.
					using (var timelineLock = await m_TimelineLockService.LockAndGetTimelineForUpdateAsync((timelineToMaster ?? timelineToReplica).TimelineKey, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
					{
						if (ShouldChangeToMaster(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
						{
							await m_TimelineService.ChangeTimelineToMasterAsync(timelineLock.Timeline.TimelineKey, timelineLock.Timeline.Timestamp, cancellationToken).ConfigureAwait(false);
							// After either change the loop starts over with a fresh snapshot and
							// fresh cache lookups, converting one timeline per pass.
							continue;
						}

						if (ShouldChangeToReplica(timelineLock.Timeline, deviceEnvironmentId, serverTimelines))
						{
							await m_TimelineService.ChangeTimelineToReplicaAsync(timelineLock.Timeline.TimelineKey, timelineLock.Timeline.Timestamp, cancellationToken).ConfigureAwait(false);
						}
					}
				}
			}
		}

		private bool ShouldChangeToMaster(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
		{
			// The environment id check limits changes to timelines created on this device, so
			// timelines from other environments are never converted.
			return timeline.EnvironmentId == deviceEnvironmentId
				&& timeline.PrivateChangeLog != null
				&& !serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
		}

		private bool ShouldChangeToReplica(Timeline timeline, string deviceEnvironmentId, SettingsServerTimeline[] serverTimelines)
		{
			return timeline.EnvironmentId == deviceEnvironmentId
				&& timeline.PrivateChangeLog == null
				&& serverTimelines.Any(st => timeline.IsIncludedByServerTimeline(TimelineHome.Device, st));
		}
	}
}
