using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Tracker.Storage.Sp.LocalStoreWriting
{
    /// <summary>
    /// The tracker's own timelines: masters homed in this device's environment, created once.
    /// </summary>
    public class TrackerTimelineService
    {
        /// <summary>
        /// The order of this array is the order of the result of EnsureTimelinesExistAsync.
        /// </summary>
        private static readonly ChangeLogSchema[] Schemas = { ChangeLogSchemas.Applications, ChangeLogSchemas.Documents, ChangeLogSchemas.ComputerUsage };

        /// <summary>
        /// ProcessEvents names usage groups only by these keys, and CreateComputerUsageGroups
        /// creates groups with the same keys, so both must change together.
        /// </summary>
        public const string ActiveGroupKey = "CyveTor/Active";
        public const string InactiveGroupKey = "CyveTor/Inactive";
        public const string LockedGroupKey = "CyveTor/Locked";

        /// <summary>
        /// Computer-usage activities name their group only by key, so the groups come with the timeline.
        /// </summary>
        private static readonly (string Key, string Name, string Color)[] ComputerUsageGroups =
        {
            (ActiveGroupKey, "Active", "#4CAF50"),
            (InactiveGroupKey, "Inactive", "#BDBDBD"),
            (LockedGroupKey, "Locked", "#757575")
        };

        private readonly ITimelineService _timelineService;
        private readonly TimelineLockService _timelineLockService;
        private readonly IDeviceInfoReader _deviceInfoReader;

        public TrackerTimelineService(ITimelineService timelineService, TimelineLockService timelineLockService, IDeviceInfoReader deviceInfoReader)
        {
            _timelineService = timelineService;
            _timelineLockService = timelineLockService;
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// Applications, Documents and ComputerUsage, in that order.
        /// </summary>
        public async Task<Timeline[]> EnsureTimelinesExistAsync(CancellationToken cancellationToken)
        {
            // A timeline matches only when its EnvironmentId equals this device's environment.
            var environment = SystemEnvironment.CreateCurrent(SystemInfo.Current,
                await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false));
            var result = new List<Timeline>();
            foreach (var schema in Schemas)
            {
                // No timeline key exists before creation, so the schema name is locked.
                using (await _timelineLockService.LockTimelineForUpdateAsync(schema.Type.Name, TimeSpan.FromSeconds(30), cancellationToken).ConfigureAwait(false))
                {
                    // Looked up inside the lock, so a caller that waited on it finds the timeline
                    // the first caller created instead of creating a second.
                    var timeline = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                        .FirstOrDefault(t => t.Schema.Type.Name == schema.Type.Name && t.EnvironmentId == environment.EnvironmentId);
                    if (timeline == null)
                    {
                        // The part after the first slash, e.g. a/b gives b. With no slash IndexOf
                        // gives -1 and the whole name is kept.
                        var name = schema.Type.Name.Substring(schema.Type.Name.IndexOf('/') + 1);
                        // The new timeline key is a Guid in N format: 32 hex digits, no dashes.
                        timeline = await _timelineService.CreateTimelineAsync(CreateTimeline.Master(Guid.NewGuid().ToString("N"), name, schema, environment),
                            cancellationToken).ConfigureAwait(false);
                        // Compares instances. Schemas holds the same static schema objects, so
                        // this matches the computer-usage schema.
                        if (schema == ChangeLogSchemas.ComputerUsage)
                        {
                            // Groups are added only on creation; a timeline found existing gets
                            // none here.
                            timeline = await _timelineService.AddChangesAsync(timeline, CreateComputerUsageGroups(), null, environment, true,
                                cancellationToken).ConfigureAwait(false);
                        }
                    }

                    result.Add(timeline);
                }
            }

            return result.ToArray();
        }

        private static Change[] CreateComputerUsageGroups()
        {
            var changes = new List<Change>();
            RandomSequence changeId = null;
            foreach (var group in ComputerUsageGroups)
            {
                // The first change id comes from RandomSequence.Create(1); each later one is
                // Next() of the one before.
                changeId = changeId?.Next() ?? RandomSequence.Create(1);
                // Entity ids 1, 2 and 3 in ComputerUsageGroups order, since Count is read before
                // the add.
                changes.Add(Change.CreateNew(changeId, EntityTypes.Group, changes.Count + 1, new EntityValues(
                    new KeyValuePair<string, object>("name", group.Name),
                    new KeyValuePair<string, object>("color", group.Color),
                    new KeyValuePair<string, object>("key", group.Key))));
            }

            return changes.ToArray();
        }
    }
}
