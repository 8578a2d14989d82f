using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    /// <summary>
    /// A parameter named without the "@" that the SQL uses.
    /// </summary>
    public class DbQueryParameter
    {
        /// <summary>
        /// The SQL refers to this as "@" plus the name; CreateCommand adds the prefix.
        /// </summary>
        public string Name { get; }

        public object Value { get; }

        private DbQueryParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public static DbQueryParameter Create(string name, object value)
        {
            return new DbQueryParameter(name, value);
        }
    }

    public interface IDatabaseQueryable
    {
        Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);

        Task<T[]> ExecuteQueryAsync<T>(string sql, DbQueryParameter[] parameters, Func<DbDataReader, T> readRow, CancellationToken cancellationToken);
    }

    public interface IDatabaseConnection : IDatabaseQueryable, IDisposable
    {
    }

    public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable
    {
        Task CommitAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Runs commands on one connection, inside the transaction when there is one.
    /// </summary>
    public abstract class DatabaseQueryable : IDatabaseQueryable
    {
        /// <summary>
        /// Commands are created on this connection, so it must be open when any Execute method
        /// runs.
        /// </summary>
        protected abstract DbConnection Connection { get; }

        /// <summary>
        /// Null outside a transaction. A subclass that returns one makes every command join it.
        /// </summary>
        protected virtual DbTransaction Transaction => null;

        public async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            // The command is disposed only after the awaited result is in.
            using (var command = CreateCommand(sql, parameters))
            {
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            {
                return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<T[]> ExecuteQueryAsync<T>(string sql, DbQueryParameter[] parameters, Func<DbDataReader, T> readRow, CancellationToken cancellationToken)
        {
            using (var command = CreateCommand(sql, parameters))
            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows are buffered so the reader and command can be disposed before returning.
                var rows = new System.Collections.Generic.List<T>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    // readRow gets the reader on the current row. It must only read that row and
                    // must not advance the reader.
                    rows.Add(readRow(reader));
                }

                return rows.ToArray();
            }
        }

        private DbCommand CreateCommand(string sql, DbQueryParameter[] parameters)
        {
            var command = Connection.CreateCommand();
            command.CommandText = sql;
            // A command on a connection with a pending transaction must carry that transaction, or
            // providers refuse to run it.
            command.Transaction = Transaction;
            // A null array runs the command without parameters.
            foreach (var parameter in parameters ?? Enumerable.Empty<DbQueryParameter>())
            {
                var dbParameter = command.CreateParameter();
                // "ChangeLogKey" binds to @ChangeLogKey. A name given with its own "@" would get a
                // second one.
                dbParameter.ParameterName = "@" + parameter.Name;
                // Providers take DBNull.Value, not null, as SQL NULL.
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }

            return command;
        }
    }
}
