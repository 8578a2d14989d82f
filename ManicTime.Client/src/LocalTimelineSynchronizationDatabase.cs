using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Client.Synchronization;
using ManicTime.Storage;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client
{
	/// <summary>
	/// Bridges the synchronizer and the local timeline store. Every mutating call takes the
	/// timeline's update lock, waiting at most TimelineLockTimeout, and releases it when the using
	/// block ends.
	/// </summary>
	public class LocalTimelineSynchronizationDatabase : ILocalTimelineSynchronizationDatabase
	{
		private static readonly TimeSpan TimelineLockTimeout = TimeSpan.FromSeconds(5);

		private readonly ITimelineService _timelineService;
		private readonly TimelineLockService _timelineLockService;
		private readonly IDeviceInfoReader _deviceInfoReader;
		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

		public LocalTimelineSynchronizationDatabase(
			ITimelineService timelineService,
			TimelineLockService timelineLockService,
			IDeviceInfoReader deviceInfoReader,
			TimelineEnvironmentDatabase timelineEnvironmentDatabase
		)
		{
			_timelineService = timelineService;
			_timelineLockService = timelineLockService;
			_deviceInfoReader = deviceInfoReader;
			_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		}

		/// <summary>
		/// Returns null when no local timeline has this key.
		/// </summary>
		public async Task<TimelineSynchronizationState> GetTimelineStateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (timeline == null)
			{
				return null;
			}
			return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
		}

		public async Task<TimelineSynchronizationState> AddPublicChangesAsync(
			string timelineKey,
			RandomSequence expectedLastChangeId,
			Change[] changes,
			int? lastMasterChangeSequence,
			CancellationToken cancellationToken
		)
		{
			using (var timelineLock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				// Optimistic concurrency check: the caller must pass the last committed public
				// change ID it saw. A timeline that is missing, or has no committed range,
				// compares as null, so only a null expectation passes then.
				if (!Equals(expectedLastChangeId, timelineLock.Timeline?.PublicChangeLog?.CommitedRange?.To))
				{
					throw new DBConcurrencyException(
						$"Unexpected last change ID for timeline '{timelineKey}'. " +
						$"Expected '{expectedLastChangeId}', but was '{timelineLock.Timeline?.GetLastChangeId()}'."
					);
				}

				// The master sequence is stored as a timeline property, so it is updated in the
				// same import as the changes.
				var propertyUpdates = LastMasterChangeSequenceHelper.UpdateLastMasterChangeSequence(TimelinePropertyUpdates.Empty, lastMasterChangeSequence);

				var resultTimeline = await _timelineService.ImportPublicChangesAsync(timelineLock.Timeline, changes, propertyUpdates, null, cancellationToken).ConfigureAwait(false);

				return await CreateTimelineSynchronizationStateAsync(resultTimeline, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Returns null instead of throwing when the store reports a concurrency conflict, so the
		/// caller can retry later.
		/// </summary>
		public async Task<TimelineSynchronizationChanges> GetNewPublicChangesAsync(string timelineKey, RandomSequence afterChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			try
			{
				var changes = await _timelineService.GetNewPublicChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);

				var timelineSyncState = await CreateTimelineSynchronizationStateAsync(changes.Timeline, cancellationToken).ConfigureAwait(false);

				return new TimelineSynchronizationChanges(timelineSyncState, changes.Changes);
			}
			catch (DBConcurrencyException)
			{
				return null;
			}
		}

		public async Task<TimelineSynchronizationState> CreateTimelineReplicaAsync(
			string timelineKey,
			string name,
			ChangeLogSchemaType schemaType,
			SystemEnvironment homeEnvironment,
			int? lastMasterChangeSequence,
			CancellationToken cancellationToken
		)
		{
			// The lock is held across creation so that no other update on the same key can
			// interleave.
			using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
				var systemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo);

				// Throws if no schema, or more than one, matches both the name and the version.
				var schema = ChangeLogSchemas.All.Single(s => s.Type.Name == schemaType.Name && s.Type.Version == schemaType.Version);

				// With no master sequence, the replica is created with no properties at all.
				var lastMasterChangeSequenceProperty = lastMasterChangeSequence == null 
					? new TimelineProperty[] { } 
					: new[] { LastMasterChangeSequenceHelper.CreateProperty(lastMasterChangeSequence.Value) };

				var createTimeline = CreateTimeline.Replica(timelineKey, homeEnvironment, 0, name, schema, lastMasterChangeSequenceProperty, systemEnvironment);
				var timeline = await _timelineService.CreateTimelineAsync(createTimeline, cancellationToken).ConfigureAwait(false);

				return await CreateTimelineSynchronizationStateAsync(timeline, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken)
		{
			using (await LockTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
				var systemEnvironment = SystemEnvironment.CreateCurrent(SystemInfo.Current, deviceInfo);

				await _timelineService.DeleteTimelineAsync(timelineKey, reason, systemEnvironment, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<Change[]> PrepareAndGetPrivateChangesAsync(string timelineKey, RandomSequence expectedLastChangeId, int maxChangeCount, CancellationToken cancellationToken)
		{
			using (var timelineLock = await LockAndGetTimelineForUpdateAsync(timelineKey, cancellationToken).ConfigureAwait(false))
			{
				// Same optimistic check as in AddPublicChangesAsync; private changes are prepared
				// only against the expected public head.
				if (!Equals(expectedLastChangeId, timelineLock.Timeline?.PublicChangeLog?.CommitedRange?.To))
				{
					throw new DBConcurrencyException(
						$"Unexpected last change ID for timeline '{timelineKey}'. " +
						$"Expected '{expectedLastChangeId}', but was '{timelineLock.Timeline?.GetLastChangeId()}'."
					);
				}

				var changes = await _timelineService.PrepareAndGetPrivateChangesAsync(timelineLock.Timeline, maxChangeCount, cancellationToken).ConfigureAwait(false);

				return changes.Changes;
			}
		}

		private Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			return _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
		}

		private Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, CancellationToken cancellationToken)
		{
			return _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, TimelineLockTimeout, cancellationToken);
		}

		/// <summary>
		/// The environment record may be missing; DeviceName is then null.
		/// </summary>
		private async Task<TimelineSynchronizationState> CreateTimelineSynchronizationStateAsync(Timeline timeline, CancellationToken cancellationToken)
		{
			var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);

			return new TimelineSynchronizationState(
				timeline.TimelineKey,
				timeline.Name,
				new SystemEnvironment { EnvironmentId = timeline.EnvironmentId, DeviceName = timelineEnvironment?.Environment?.DeviceName },
				timeline.Schema.Type,
				timeline.PublicChangeLog.CommitedRange?.To,
				timeline.PrivateChangeLog?.CommitedRange?.To != null,
				timeline.PublicChangeLog.LastGarbageCollectedChangeId,
				timeline.PrivateChangeLog == null
			);
		}
	}
}
