using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// One update lock per timeline key; a wait past the timeout throws TimeoutException. The lock
    /// objects carry the timeline as stored once the lock is held.
    /// </summary>
    public class TimelineLockService
    {
        private readonly ITimelineService _timelineService;
        /// <summary>
        /// Entries are added per key and never removed here, so a key keeps the same AsyncLock for
        /// the life of the service.
        /// </summary>
        private readonly ConcurrentDictionary<string, AsyncLock> _locks = new ConcurrentDictionary<string, AsyncLock>();

        public TimelineLockService(ITimelineService timelineService)
        {
            _timelineService = timelineService;
        }

        public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // When callers race on a new key the factory may run twice, but GetOrAdd keeps one
            // instance, so all of them wait on the same lock.
            return _locks.GetOrAdd(timelineKey, _ => new AsyncLock()).LockAsync(timeout, cancellationToken);
        }

        public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var result = await LockAndGetTimelinesForUpdateAsync(new[] { timelineKey }, timeout, cancellationToken).ConfigureAwait(false);
            return new SingleTimelineLock(result, result.Timelines[0]);
        }

        /// <summary>
        /// Keys are locked in sorted order, so two callers never wait on each other crosswise. A
        /// missing timeline gives null in its place.
        /// </summary>
        public async Task<MultiTimelineLock> LockAndGetTimelinesForUpdateAsync(string[] timelineKeys, TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Duplicates are dropped so one call never locks a key twice. Ordinal order is the
            // same in every culture.
            var keys = timelineKeys.Distinct().OrderBy(k => k, StringComparer.Ordinal).ToArray();
            var held = new IDisposable[keys.Length];
            try
            {
                for (var i = 0; i < keys.Length; i++)
                {
                    held[i] = await LockTimelineForUpdateAsync(keys[i], timeout, cancellationToken).ConfigureAwait(false);
                }

                // Filled from the caller's array, not the sorted keys. For ["b", "a", "b"] the
                // locks go a then b, and Timelines holds b, a, b.
                var timelines = new Timeline[timelineKeys.Length];
                for (var i = 0; i < timelineKeys.Length; i++)
                {
                    // Read only once every lock is held.
                    timelines[i] = await _timelineService.GetTimelineAsync(timelineKeys[i], cancellationToken).ConfigureAwait(false);
                }

                return new MultiTimelineLock(held, timelines);
            }
            catch
            {
                // On timeout, cancellation or a failed read, release what was taken. Slots never
                // reached are still null.
                foreach (var h in held)
                {
                    h?.Dispose();
                }

                throw;
            }
        }
    }

    public class MultiTimelineLock : IDisposable
    {
        private readonly IDisposable[] _locks;

        public Timeline[] Timelines { get; }

        public MultiTimelineLock(IDisposable[] locks, Timeline[] timelines)
        {
            _locks = locks;
            Timelines = timelines;
        }

        public void Dispose()
        {
            foreach (var l in _locks)
            {
                l.Dispose();
            }
        }
    }

    public class SingleTimelineLock : IDisposable
    {
        private readonly IDisposable _lock;

        public Timeline Timeline { get; }

        public SingleTimelineLock(IDisposable @lock, Timeline timeline)
        {
            _lock = @lock;
            Timeline = timeline;
        }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }
}
