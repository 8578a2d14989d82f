/*
 * Turns connection strings into SQLiteDatabase instances on top of the platform-specific
 * ISQLiteDatabaseProvider. Through ISqlDatabaseProvider, databases come from a
 * SqlDatabaseProviderWithConnectionPool, which builds a DbConnectionPool per connection string and
 * wraps it. GetNonConnectionPooledDatabase instead opens a fresh connection for each request and
 * disposes it on release. Error classification is delegated to the platform provider, and Dispose
 * tears down the pooled side once.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Database;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseProvider : ISqlDatabaseProvider, IDisposable
    {
        private readonly ISQLiteDatabaseProvider _databaseProvider;
        private readonly SqlDatabaseProviderWithConnectionPool<SQLiteDatabase> _databaseProviderWithConnectionPool;
        /// <summary>
        /// The flag and the lock make Dispose idempotent: a repeated or concurrent call returns
        /// without disposing the pool wrapper again.
        /// </summary>
        private bool _isDisposed;
        private readonly object _syncRoot = new object();

        public SQLiteDatabaseProvider(ISQLiteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
            _databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<SQLiteDatabase>(
                CreateConnectionPoolFromConnectionString,
                CreateDatabaseFromConnectionPool);
        }
        
        ISqlDatabase ISqlDatabaseProvider.GetDatabase(string connectionString)
        {
            return _databaseProviderWithConnectionPool.GetDatabase(connectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            return _databaseProvider.GetExceptionType(ex);
        }

        public string GetServerInfoSql()
        {
            return "select 'SQLite ' || sqlite_version()";
        }

        public SQLiteDatabase GetNonConnectionPooledDatabase(string connectionString)
        {
            return new SQLiteDatabase(ct => Task.Run(() =>
            {
                var connection = _databaseProvider.CreateConnection(connectionString);

                // If Open fails, the new connection is disposed before the exception is rethrown,
                // so a connection that never opened is not left behind.
                try
                {
                    connection.Open();
                }
                catch
                {
                    connection.Dispose();
                    throw;
                }

                return connection;
            }, ct), c => c.Dispose());
        }
        
        public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
        {
            return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
        }

        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_isDisposed)
                    return;

                _databaseProviderWithConnectionPool.Dispose();

                _isDisposed = true;
            }
        }

        private DbConnectionPool CreateConnectionPoolFromConnectionString(string connectionString)
        {
            // The pool name is taken from the database file name. For example, a path ending in
            // ManicTimeCore.db yields "SQLite:ManicTimeCore".
            return new DbConnectionPool(() => _databaseProvider.CreateConnection(connectionString), 1, 10,
                TimeSpan.FromMinutes(1), string.Format("SQLite:{0}",
                Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionString))));
        }

        private SQLiteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
        {
            // Connections are taken from the pool and handed back to it.
            return new SQLiteDatabase(connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
        }
    }
}
