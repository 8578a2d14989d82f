using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Shared.Storage.Timelines.Caching
{
    public interface ITimelineCache
    {
        IEnumerable<Timeline> Timelines { get; }
    }

    /// <summary>
    /// The current timelines, read once and then kept by the saved events.
    /// </summary>
    public class TimelineCache : ITimelineCache, IDisposable
    {
        private readonly ITimelineService _timelineService;
        private readonly IDisposable _timelineSavedSubscription;
        private readonly object _syncRoot = new object();
        private Dictionary<string, Timeline> _timelines;

        public TimelineCache(ITimelineService timelineService, IObservable<TimelineSavedEvent> timelineSavedObservable)
        {
            _timelineService = timelineService;
            _timelineSavedSubscription = timelineSavedObservable.Subscribe(OnTimelineSaved);
        }

        /// <summary>
        /// Returns a snapshot array, so callers can enumerate it while saved events change the
        /// dictionary.
        /// </summary>
        public IEnumerable<Timeline> Timelines
        {
            get
            {
                lock (_syncRoot)
                {
                    // The first read blocks on the service under the lock, so events that arrive
                    // meanwhile wait and apply to the loaded set.
                    _timelines = _timelines ?? _timelineService.GetTimelinesAsync(CancellationToken.None).Result.ToDictionary(t => t.TimelineKey);
                    return _timelines.Values.ToArray();
                }
            }
        }

        /// <summary>
        /// Stops the saved events. The cached timelines stay as they were.
        /// </summary>
        public void Dispose()
        {
            _timelineSavedSubscription.Dispose();
        }

        private void OnTimelineSaved(TimelineSavedEvent saved)
        {
            lock (_syncRoot)
            {
                // Before the first read nothing is cached, and the later load reads the saved
                // state anyway.
                if (_timelines == null)
                {
                    return;
                }

                // An after value means a create or an update. Only a before value means a delete.
                if (saved.TimelineAfterSave != null)
                {
                    _timelines[saved.TimelineAfterSave.TimelineKey] = saved.TimelineAfterSave;
                }
                else if (saved.TimelineBeforeSave != null)
                {
                    _timelines.Remove(saved.TimelineBeforeSave.TimelineKey);
                }
            }
        }
    }
}
