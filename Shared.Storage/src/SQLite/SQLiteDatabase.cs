/*
 * Wraps two delegates into an ISqlDatabase: one opens a connection and the other gives it back.
 * The delegates decide whether connections come from a pool or are created and disposed each time.
 * Connections and transactions handed out carry the release delegate, so closing them returns the
 * connection the same way it was obtained.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabase : ISqlDatabase
    {
        private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
        private readonly Action<DbConnection> _releaseConnection;

        public SQLiteDatabase(Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection)
        {
            _openConnectionAsync = openConnectionAsync;
            _releaseConnection = releaseConnection;
        }

        /// <summary>
        /// The explicit interface members await the typed public methods, so callers that only know
        /// ISqlDatabase receive the base types.
        /// </summary>
        async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
        {
            return await OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        }

        async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
        {
            return await StartTransactionAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
        {
            var connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);

            return new SQLiteDatabaseConnection(this, connection, _releaseConnection);
        }

        public async Task<SQLiteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
        {
            // The helper opens a connection through the same open delegate and begins a
            // transaction on it, with the release delegate passed along.
            var transaction = await DatabaseTransactionHelper.StartTransactionAsync(
                _openConnectionAsync, _releaseConnection,
                c => c.BeginTransaction(), cancellationToken).ConfigureAwait(false);

            return new SQLiteDatabaseTransaction(this, transaction, _releaseConnection);
        }
    }
}
