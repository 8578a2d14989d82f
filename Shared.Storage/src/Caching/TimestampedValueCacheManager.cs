using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ManicTime.Storage;

namespace Shared.Storage.Caching
{
    /// <summary>
    /// A value that entered, changed in or left a cache; before is null when added, after when
    /// removed.
    /// </summary>
    public class CachedValueUpdated<TKey, TValue>
    {
        public TKey Key { get; }

        public TValue ValueBeforeUpdate { get; }

        public TValue ValueAfterUpdate { get; }

        public CachedValueUpdated(TKey key, TValue valueBeforeUpdate, TValue valueAfterUpdate)
        {
            Key = key;
            ValueBeforeUpdate = valueBeforeUpdate;
            ValueAfterUpdate = valueAfterUpdate;
        }
    }

    /// <summary>
    /// Values by key where the timestamp tells which of two versions is newer. Not thread-safe:
    /// callers hold a lock.
    /// </summary>
    public class TimestampedValueCacheManager<TKey, TValue> where TValue : class
    {
        private readonly Func<TValue, RandomSequence> _getTimestamp;
        private readonly Func<TValue, TKey> _getKey;
        private readonly Dictionary<TKey, TValue> _values = new Dictionary<TKey, TValue>();
        private Stopwatch _listLoaded;

        public TimestampedValueCacheManager(Func<TValue, RandomSequence> getTimestamp, Func<TValue, TKey> getKey)
        {
            _getTimestamp = getTimestamp;
            _getKey = getKey;
        }

        public TValue[] Values => _values.Values.ToArray();

        public bool IsListStale(TimeSpan maxAge)
        {
            return _listLoaded == null || _listLoaded.Elapsed > maxAge;
        }

        /// <summary>
        /// Takes a freshly loaded list. A value saved while the list was loading (it differs from
        /// the snapshot taken before and is newer) is kept over the loaded one.
        /// </summary>
        public IEnumerable<CachedValueUpdated<TKey, TValue>> UpdateList(TValue[] cachedBefore, TValue[] loaded)
        {
            var before = cachedBefore.ToDictionary(_getKey);
            var loadedByKey = loaded.ToDictionary(_getKey);
            var updates = new List<CachedValueUpdated<TKey, TValue>>();
            foreach (var key in _values.Keys.Union(loadedByKey.Keys).ToArray())
            {
                var current = _values.GetValueOrDefault(key);
                var loadedValue = loadedByKey.GetValueOrDefault(key);
                var changedMeanwhile = !ReferenceEquals(current, before.GetValueOrDefault(key));
                if (changedMeanwhile && (loadedValue == null || IsNewer(current, loadedValue)))
                {
                    continue;
                }

                var update = Set(key, current, loadedValue);
                if (update != null)
                {
                    updates.Add(update);
                }
            }

            _listLoaded = Stopwatch.StartNew();
            return updates;
        }

        /// <summary>
        /// A null value removes. Null when nothing changed, e.g. an older version arrives late.
        /// </summary>
        public CachedValueUpdated<TKey, TValue> Update(TKey key, TValue valueAfterSave)
        {
            var current = _values.GetValueOrDefault(key);
            if (valueAfterSave != null && current != null && !IsNewer(valueAfterSave, current))
            {
                return null;
            }

            return Set(key, current, valueAfterSave);
        }

        private CachedValueUpdated<TKey, TValue> Set(TKey key, TValue current, TValue value)
        {
            if (current == null && value == null || current != null && value != null && Equals(_getTimestamp(current), _getTimestamp(value)))
            {
                return null;
            }

            if (value == null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }

            return new CachedValueUpdated<TKey, TValue>(key, current, value);
        }

        private bool IsNewer(TValue value, TValue than)
        {
            return (_getTimestamp(value)?.Sequence ?? 0) > (_getTimestamp(than)?.Sequence ?? 0);
        }
    }
}
