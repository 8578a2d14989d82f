/*
 * Keeps change-log indexes of timelines up to date. It subscribes to timeline-saved events and,
 * after a short startup delay, also asks for index updates on every existing timeline. The
 * subscription field doubles as the running flag: Stop disposes and clears it, and every update
 * path returns early once it is null. For each timeline, the indexes requested depend on whether a
 * private change log exists, and each request names the sequence up to which the index should be
 * built.
 */
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityChangeByEntityTypeAndId;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityKey;
using Shared.Storage.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.Timelines
{
    public class ClientTimelineIndexUpdateService
    {
        private readonly ITimelineService _timelineService;

        private readonly ITimelineIndexService _timelineIndexService;

        private readonly IObservable<TimelineSavedEvent> _timelineSavedObservable;

        /// <summary>
        /// Non-null while running; checked before each update so nothing starts after Stop.
        /// </summary>
        private IDisposable _timelineSavedSubscription;

        public ClientTimelineIndexUpdateService(
            ITimelineService timelineService,
            ITimelineIndexService timelineIndexService,
            IObservable<TimelineSavedEvent> timelineSavedObservable)
        {
            _timelineService = timelineService;
            _timelineIndexService = timelineIndexService;
            _timelineSavedObservable = timelineSavedObservable;
        }

        /// <summary>
        /// Returns to the caller at the first await, after subscribing, so saves are handled at
        /// once while the full pass over existing timelines waits five seconds.
        /// </summary>
        public async void Start()
        {
            _timelineSavedSubscription = _timelineSavedObservable.Subscribe(OnTimelineSaved);
            await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            // Skips the initial pass if Stop ran during the delay.
            if (_timelineSavedSubscription != null)
            {
                var timelines = await _timelineService.GetTimelinesAsync(CancellationToken.None).ConfigureAwait(false);
                timelines.Each(StartUpdatingTimelineIndexes);
            }
        }

        /// <summary>
        /// Safe to call repeatedly or before Start, because of the null-conditional dispose.
        /// </summary>
        public void Stop()
        {
            _timelineSavedSubscription?.Dispose();
            _timelineSavedSubscription = null;
        }

        /// <summary>
        /// Saves whose result timeline is null are ignored.
        /// </summary>
        private void OnTimelineSaved(TimelineSavedEvent timelineSaved)
        {
            if (timelineSaved.TimelineAfterSave != null)
            {
                StartUpdatingTimelineIndexes(timelineSaved.TimelineAfterSave);
            }
        }

        /// <summary>
        /// Requests index updates for one timeline, called both from save events and from the
        /// startup pass.
        /// </summary>
        private void StartUpdatingTimelineIndexes(Timeline timeline)
        {
            if (_timelineSavedSubscription == null)
            {
                return;
            }

            // Without a private change log, only the entity-key index on the public log is
            // updated, and only when the public log has a committed range.
            if (timeline.PrivateChangeLog == null)
            {
                if (timeline.PublicChangeLog.CommitedRange != null)
                {
                    _timelineIndexService.StartUpdatingIndex(
                        timeline.PublicChangeLogKey,
                        timeline.Schema,
                        ChangeLogEntityKeyIndex.Name,
                        timeline.PublicChangeLog.CommitedRange.To.Sequence);
                }
            }
            else
            {
                if (timeline.PublicChangeLog.CommitedRange != null)
                {
                    _timelineIndexService.StartUpdatingIndex(
                        timeline.PublicChangeLogKey,
                        timeline.Schema,
                        ChangeLogEntityChangeByEntityIdIndex.Name,
                        timeline.PublicChangeLog.CommitedRange.To.Sequence);

                    // The entity-key index is built up to the point the private log continues
                    // from; if that point is null it goes to the end of the public log's committed
                    // range.
                    _timelineIndexService.StartUpdatingIndex(
                        timeline.PublicChangeLogKey,
                        timeline.Schema,
                        ChangeLogEntityKeyIndex.Name,
                        timeline.PrivateChangeLog.ContinuesFrom?.Sequence ?? timeline.PublicChangeLog.CommitedRange.To.Sequence);

                    _timelineIndexService.StartUpdatingIndex(
                        timeline.PublicChangeLogKey,
                        timeline.Schema,
                        ChangeLogEntityReferenceCountIndex.Name,
                        timeline.PublicChangeLog.CommitedRange.To.Sequence);
                }

                // The private log gets only the by-entity-type-and-id index, up to its own
                // committed end, and only when that log has a committed range.
                if (timeline.PrivateChangeLog.CommitedRange != null)
                {
                    _timelineIndexService.StartUpdatingIndex(
                        timeline.PrivateChangeLogKey,
                        timeline.Schema,
                        ChangeLogEntityChangeByEntityTypeAndIdIndex.Name,
                        timeline.PrivateChangeLog.CommitedRange.To.Sequence);
                }
            }
        }
    }
}
