using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    /// <summary>
    /// Keeps at most capacity entries, dropping the least recently used. Not thread-safe.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int _capacity;
        // Most recently used first.
        private readonly LinkedList<KeyValuePair<TKey, TValue>> _entries = new LinkedList<KeyValuePair<TKey, TValue>>();
        private readonly Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> _nodes = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

        public LruCache(int capacity)
        {
            _capacity = capacity;
        }

        public TValue this[TKey key]
        {
            set
            {
                Remove(key);
                _nodes.Add(key, _entries.AddFirst(new KeyValuePair<TKey, TValue>(key, value)));
                while (_entries.Count > _capacity)
                {
                    Remove(_entries.Last.Value.Key);
                }
            }
        }

        /// <summary>
        /// A copy, most recently used first, so the cache can change while it is read.
        /// </summary>
        public IEnumerable<KeyValuePair<TKey, TValue>> GetAll()
        {
            return _entries.ToArray();
        }

        /// <summary>
        /// Default when absent; a hit marks the entry as used.
        /// </summary>
        public TValue GetValueOrDefault(TKey key)
        {
            if (!_nodes.TryGetValue(key, out var node))
            {
                return default;
            }

            _entries.Remove(node);
            _entries.AddFirst(node);
            return node.Value.Value;
        }

        public bool Remove(TKey key)
        {
            if (!_nodes.Remove(key, out var node))
            {
                return false;
            }

            _entries.Remove(node);
            return true;
        }
    }
}
