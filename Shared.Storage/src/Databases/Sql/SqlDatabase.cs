using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Database;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabase
    {
        /// <summary>
        /// The caller disposes the result to hand the connection back.
        /// </summary>
        Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Disposing the result without CommitAsync rolls the transaction back.
        /// </summary>
        Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
    }

    public interface ISqlDatabaseProvider
    {
        ISqlDatabase GetDatabase(string connectionString);

        /// <summary>
        /// Null for an exception that is of neither kind.
        /// </summary>
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);

        string GetServerInfoSql();

        Task CloseConnectionPoolAsync(CancellationToken cancellationToken);
    }

    public enum SqlDatabaseExceptionType
    {
        Busy,

        ConstraintViolation
    }

    /// <summary>
    /// A connection that goes back to its source on Dispose.
    /// </summary>
    public class DatabaseConnection : DatabaseQueryable, IDatabaseConnection
    {
        private readonly DbConnection _connection;
        /// <summary>
        /// Dispose passes the connection to this callback rather than disposing it. The callback
        /// owns it from then on.
        /// </summary>
        private readonly Action<DbConnection> _releaseConnection;

        public DatabaseConnection(DbConnection connection, Action<DbConnection> releaseConnection)
        {
            _connection = connection;
            _releaseConnection = releaseConnection;
        }

        protected override DbConnection Connection => _connection;

        public void Dispose()
        {
            _releaseConnection(_connection);
        }
    }

    /// <summary>
    /// A transaction that rolls back unless committed, and returns its connection on Dispose.
    /// </summary>
    public class DatabaseTransaction : DatabaseQueryable, IDatabaseTransaction
    {
        private readonly DbTransaction _transaction;
        private readonly DbConnection _connection;
        private readonly Action<DbConnection> _releaseConnection;

        public DatabaseTransaction(DbTransaction transaction, Action<DbConnection> releaseConnection)
        {
            _transaction = transaction;
            // Taken now because a transaction's Connection can be null after commit or rollback,
            // and Dispose still needs it.
            _connection = transaction.Connection;
            _releaseConnection = releaseConnection;
        }

        protected override DbConnection Connection => _connection;

        protected override DbTransaction Transaction => _transaction;

        public Task CommitAsync(CancellationToken cancellationToken)
        {
            return _transaction.CommitAsync(cancellationToken);
        }

        public void Dispose()
        {
            // The transaction goes first, rolling back if uncommitted, so the connection is
            // released with no open transaction.
            _transaction.Dispose();
            _releaseConnection(_connection);
        }
    }

    public static class DatabaseTransactionHelper
    {
        /// <summary>
        /// Releases the connection when beginning the transaction fails.
        /// </summary>
        public static async Task<DbTransaction> StartTransactionAsync(Func<CancellationToken, Task<DbConnection>> openConnectionAsync,
            Action<DbConnection> releaseConnection, Func<DbConnection, DbTransaction> beginTransaction, CancellationToken cancellationToken)
        {
            // If opening fails or is cancelled, there is no connection to release.
            var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // On success the connection leaves with the transaction, and its wrapper releases
                // it, as DatabaseTransaction.Dispose does.
                return beginTransaction(connection);
            }
            catch
            {
                releaseConnection(connection);
                // throw; keeps the original stack trace after the connection is released.
                throw;
            }
        }
    }

    /// <summary>
    /// One connection pool and database per connection string.
    /// </summary>
    public class SqlDatabaseProviderWithConnectionPool<TDatabase> : IDisposable
    {
        private readonly Func<string, DbConnectionPool> _createConnectionPool;
        private readonly Func<DbConnectionPool, TDatabase> _createDatabase;
        /// <summary>
        /// Keys use ordinal string comparison. Connection strings that differ only in case or
        /// option order get separate pools.
        /// </summary>
        private readonly Dictionary<string, (DbConnectionPool Pool, TDatabase Database)> _databases = new Dictionary<string, (DbConnectionPool, TDatabase)>();

        public SqlDatabaseProviderWithConnectionPool(Func<string, DbConnectionPool> createConnectionPool, Func<DbConnectionPool, TDatabase> createDatabase)
        {
            _createConnectionPool = createConnectionPool;
            _createDatabase = createDatabase;
        }

        public TDatabase GetDatabase(string connectionString)
        {
            // Creation runs under the lock, so concurrent callers get one pool and database per
            // connection string. If a factory throws, nothing is added and the next call tries
            // again.
            lock (_databases)
            {
                if (!_databases.TryGetValue(connectionString, out var entry))
                {
                    var pool = _createConnectionPool(connectionString);
                    entry = (pool, _createDatabase(pool));
                    _databases.Add(connectionString, entry);
                }

                return entry.Database;
            }
        }

        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            lock (_databases)
            {
                // Pools are closed but the entries stay, so GetDatabase afterwards returns the
                // same database and pool.
                _databases.Values.ToList().ForEach(e => e.Pool.Close());
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            lock (_databases)
            {
                // ToList copies the values, since the value collection has no ForEach.
                _databases.Values.ToList().ForEach(e => e.Pool.Dispose());
                // Cleared so that a later GetDatabase builds a new pool rather than returning a
                // disposed one.
                _databases.Clear();
            }
        }
    }
}
