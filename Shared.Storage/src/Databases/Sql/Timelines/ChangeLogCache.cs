using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;
using Shared.Storage.Timelines.ChangeLogs;

namespace Shared.Storage.Databases.Sql.Timelines
{
    public interface ISqlTimelineDatabaseProvider
    {
        string ConnectionString { get; }
    }

    /// <summary>
    /// Changes looked up by id, per change log; emptied when it grows past its size.
    /// </summary>
    public class ChangeLogCache
    {
        private const int MaxSize = 10000;
        /// <summary>
        /// Keyed by log as well as id, since the same id can stand in both the public and private
        /// log of a timeline.
        /// </summary>
        private readonly Dictionary<(string ChangeLogKey, RandomSequence ChangeId), Change> _changes = new Dictionary<(string, RandomSequence), Change>();

        public Change Get(string changeLogKey, RandomSequence changeId)
        {
            lock (_changes)
            {
                // Null on a miss.
                return _changes.GetValueOrDefault((changeLogKey, changeId));
            }
        }

        public void Add(string changeLogKey, IEnumerable<Change> changes)
        {
            lock (_changes)
            {
                // Checked before adding, so one batch can push the count past MaxSize. For
                // example, 9,990 plus 500 leaves 10,490 until the next Add clears it.
                if (_changes.Count > MaxSize)
                {
                    _changes.Clear();
                }

                foreach (var change in changes)
                {
                    // A repeated id overwrites, so the last one wins.
                    _changes[(changeLogKey, change.ChangeId)] = change;
                }
            }
        }

        /// <summary>
        /// Called when a log's changes are renumbered, moved or deleted.
        /// </summary>
        public void Remove(string changeLogKey)
        {
            lock (_changes)
            {
                // Keys are copied first, because removing while enumerating the dictionary would
                // throw.
                _changes.Keys.Where(k => k.ChangeLogKey == changeLogKey).ToList().ForEach(k => _changes.Remove(k));
            }
        }
    }
}
