using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Database
{
    /// <summary>
    /// Lends open connections, at most maxConnectionCount at a time; released ones are kept idle
    /// for reuse. Idle connections unused for longer than idleTimeout are disposed on the next
    /// get or release, keeping at least minConnectionCount. Thread-safe.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        private readonly Func<DbConnection> _createConnection;
        private readonly int _minConnectionCount;
        private readonly TimeSpan _idleTimeout;
        private readonly string _name;
        /// <summary>
        /// One permit per connection that may be lent. It is taken in GetConnectionAsync and
        /// returned by ReleaseConnection or by a failed get.
        /// </summary>
        private readonly SemaphoreSlim _available;
        private readonly object _lock = new object();
        // Oldest release first.
        private readonly List<(DbConnection Connection, DateTime ReleasedUtc)> _idle = new List<(DbConnection, DateTime)>();
        /// <summary>
        /// Lent connections count toward minConnectionCount together with idle ones.
        /// </summary>
        private int _inUseCount;
        private bool _closed;

        public DbConnectionPool(Func<DbConnection> createConnection, int minConnectionCount, int maxConnectionCount, TimeSpan idleTimeout, string name)
        {
            _createConnection = createConnection;
            _minConnectionCount = minConnectionCount;
            _idleTimeout = idleTimeout;
            _name = name;
            // A maxConnectionCount of zero or less throws here.
            _available = new SemaphoreSlim(maxConnectionCount, maxConnectionCount);
        }

        /// <summary>
        /// An open connection; waits while maxConnectionCount are lent. Give it back with
        /// ReleaseConnection.
        /// </summary>
        public async Task<DbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            // The wait happens before _lock is taken, so callers at the limit never block the
            // lock.
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                DbConnection connection = null;
                List<DbConnection> expired;
                lock (_lock)
                {
                    if (_closed)
                    {
                        throw new ObjectDisposedException(_name);
                    }

                    expired = TakeExpired();
                    if (_idle.Count > 0)
                    {
                        // The newest idle connection is reused, so the oldest ones age at the
                        // front, where TakeExpired prunes.
                        connection = _idle[_idle.Count - 1].Connection;
                        _idle.RemoveAt(_idle.Count - 1);
                    }

                    // Counted before a new connection opens, so concurrent pruning sees it toward
                    // the minimum.
                    _inUseCount++;
                }

                // Disposal runs outside _lock so slow closes do not stall other callers.
                DisposeAll(expired);
                if (connection == null)
                {
                    try
                    {
                        connection = _createConnection();
                        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        // connection is null when _createConnection threw. The permit is returned
                        // by the outer catch.
                        connection?.Dispose();
                        lock (_lock)
                        {
                            _inUseCount--;
                        }

                        throw;
                    }
                }

                // A connection opened while Close ran is still returned; it is disposed when
                // released.
                return connection;
            }
            catch
            {
                _available.Release();
                throw;
            }
        }

        /// <summary>
        /// Returns a lent connection; after Close, or when it is no longer open, it is disposed.
        /// </summary>
        public void ReleaseConnection(DbConnection connection)
        {
            List<DbConnection> toDispose;
            lock (_lock)
            {
                // Each lent connection must be released exactly once, because the count and the
                // permit are returned unconditionally.
                _inUseCount--;
                toDispose = TakeExpired();
                if (_closed || connection.State != ConnectionState.Open)
                {
                    toDispose.Add(connection);
                }
                else
                {
                    // Appending keeps _idle ordered oldest release first, which TakeExpired relies
                    // on.
                    _idle.Add((connection, Clock.DateTimeUtcNow()));
                }
            }

            DisposeAll(toDispose);
            // The permit comes back only after disposal, so a waiter cannot open a replacement
            // while the old connection is still closing.
            _available.Release();
        }

        /// <summary>
        /// Disposes the idle connections; lent ones are disposed when released.
        /// </summary>
        public void Close()
        {
            List<DbConnection> idle;
            lock (_lock)
            {
                _closed = true;
                idle = _idle.ConvertAll(i => i.Connection);
                _idle.Clear();
            }

            DisposeAll(idle);
        }

        public void Dispose()
        {
            Close();
        }

        // Called under _lock.
        private List<DbConnection> TakeExpired()
        {
            var expired = new List<DbConnection>();
            // With idleTimeout 5 minutes at 12:10, connections released before 12:05 are expired.
            var expiredBefore = Clock.DateTimeUtcNow() - _idleTimeout;
            // This stops at the first unexpired entry. Example: minimum 2, 1 lent, 3 idle and all
            // expired gives 2 disposed and 1 kept, because 1 + 1 is not above 2.
            while (_idle.Count > 0 && _idle[0].ReleasedUtc < expiredBefore && _inUseCount + _idle.Count > _minConnectionCount)
            {
                expired.Add(_idle[0].Connection);
                _idle.RemoveAt(0);
            }

            return expired;
        }

        private static void DisposeAll(List<DbConnection> connections)
        {
            foreach (var connection in connections)
            {
                connection.Dispose();
            }
        }
    }
}
