using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Shared.Storage.DocumentCaching
{
    /// <summary>
    /// Documents by id, each as stored with its timestamp, kept for at most a minute.
    /// </summary>
    public class TimestampedDocumentWithAgeCache<T> where T : class
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
        private readonly Dictionary<string, (T Document, Stopwatch Age)> _documents = new Dictionary<string, (T, Stopwatch)>();

        public T Get(string id)
        {
            lock (_documents)
            {
                return _documents.TryGetValue(id, out var entry) && entry.Age.Elapsed < MaxAge ? entry.Document : null;
            }
        }

        /// <summary>
        /// A null document removes the id.
        /// </summary>
        public void Set(string id, T document)
        {
            lock (_documents)
            {
                if (document == null)
                {
                    _documents.Remove(id);
                }
                else
                {
                    _documents[id] = (document, Stopwatch.StartNew());
                }
            }
        }
    }
}
