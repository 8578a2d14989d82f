using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Only versions above the one recorded in the registry table run.
    /// </summary>
    public interface ISqlDatabaseVersionUpdater
    {
        Version Version { get; }

        Task UpdateAsync(IDatabaseQueryable queryable, string databaseName, CancellationToken cancellationToken);
    }

    public interface ISqlDatabaseUpdateProviderFactory
    {
        ISqlDatabase GetDatabase(string connectionString);
    }

    public interface ISqlDatabaseRegistryTableProvider
    {
        string CreateTableSql { get; }

        string GetVersionSql { get; }

        string SetVersionSql { get; }
    }

    /// <summary>
    /// Runs a schema script; without a script given it takes the embedded "Name.Version.sql" of
    /// its database, e.g. "Timeline.1.0.0.0.sql".
    /// </summary>
    public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
    {
        private readonly string _script;
        private readonly Func<IDatabaseQueryable, CancellationToken, Task> _beforeScript;
        private readonly Func<IDatabaseQueryable, CancellationToken, Task> _afterScript;

        public Version Version { get; }

        /// <summary>
        /// A null script means the embedded resource is used; the before and after delegates are
        /// optional.
        /// </summary>
        public SqlScriptDatabaseVersionUpdater(Version version, string script, Func<IDatabaseQueryable, CancellationToken, Task> beforeScript,
            Func<IDatabaseQueryable, CancellationToken, Task> afterScript)
        {
            Version = version;
            _script = script;
            _beforeScript = beforeScript;
            _afterScript = afterScript;
        }

        public async Task UpdateAsync(IDatabaseQueryable queryable, string databaseName, CancellationToken cancellationToken)
        {
            if (_beforeScript != null)
            {
                await _beforeScript(queryable, cancellationToken).ConfigureAwait(false);
            }

            // Runs inside the caller's transaction, together with the registry update.
            await queryable.ExecuteNonQueryAsync(_script ?? ReadScript(databaseName), null, cancellationToken).ConfigureAwait(false);
            if (_afterScript != null)
            {
                await _afterScript(queryable, cancellationToken).ConfigureAwait(false);
            }
        }

        private string ReadScript(string databaseName)
        {
            var assembly = typeof(SqlScriptDatabaseVersionUpdater).Assembly;
            // Single throws unless exactly one resource matches. Version.ToString keeps the given
            // part count, so new Version(1, 0) looks for "Timeline.1.0.sql", not
            // "Timeline.1.0.0.0.sql".
            var resourceName = assembly.GetManifestResourceNames().Single(n => n.EndsWith($".{databaseName}.{Version}.sql"));
            using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// Brings one database to the newest version of its updaters, recording the applied version
    /// per database name in the registry table, in one transaction.
    /// </summary>
    public class SqlDatabaseUpdater
    {
        private readonly ISqlDatabaseUpdateProviderFactory _updateProviderFactory;
        private readonly ISqlDatabaseRegistryTableProvider _registryTableProvider;
        private readonly string _connectionString;
        private readonly ISqlDatabaseVersionUpdater[] _updaters;

        public string DatabaseName { get; }

        public SqlDatabaseUpdater(ISqlDatabaseUpdateProviderFactory updateProviderFactory, ISqlDatabaseRegistryTableProvider registryTableProvider,
            string connectionString, string databaseName, ISqlDatabaseVersionUpdater[] updaters)
        {
            _updateProviderFactory = updateProviderFactory;
            _registryTableProvider = registryTableProvider;
            _connectionString = connectionString;
            DatabaseName = databaseName;
            _updaters = updaters;
        }

        /// <summary>
        /// CommitAsync is reached only when every step succeeds.
        /// </summary>
        public async Task UpdateAsync(CancellationToken cancellationToken)
        {
            using (var transaction = await _updateProviderFactory.GetDatabase(_connectionString).StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Runs on every start, so the SQL must tolerate an existing table.
                await transaction.ExecuteNonQueryAsync(_registryTableProvider.CreateTableSql, null, cancellationToken).ConfigureAwait(false);
                var current = (string)await transaction.ExecuteScalarAsync(_registryTableProvider.GetVersionSql,
                    new[] { DbQueryParameter.Create("DatabaseName", DatabaseName) }, cancellationToken).ConfigureAwait(false);
                // Null means nothing has been recorded yet, so every updater runs. A malformed
                // stored value makes Version.Parse throw.
                var currentVersion = current == null ? null : Version.Parse(current);

                foreach (var updater in _updaters.Where(u => currentVersion == null || u.Version > currentVersion).OrderBy(u => u.Version))
                {
                    await updater.UpdateAsync(transaction, DatabaseName, cancellationToken).ConfigureAwait(false);
                    // Recorded after each updater, so the stored value ends at the last one
                    // applied.
                    await transaction.ExecuteNonQueryAsync(_registryTableProvider.SetVersionSql, new[]
                    {
                        DbQueryParameter.Create("DatabaseName", DatabaseName),
                        DbQueryParameter.Create("Version", updater.Version.ToString())
                    }, cancellationToken).ConfigureAwait(false);
                }

                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public static class SqlDatabaseUpdaterContainerBuilderExtensions
    {
        /// <summary>
        /// The start resolves every SqlDatabaseUpdater and runs them before any service starts.
        /// </summary>
        public static void RegisterSqlDatabaseUpdater<TUpdateProviderFactory, TRegistryTableProvider>(this ContainerBuilder builder,
            Func<IComponentContext, string> getConnectionString, string databaseName, ISqlDatabaseVersionUpdater[] updaters)
            where TUpdateProviderFactory : ISqlDatabaseUpdateProviderFactory
            where TRegistryTableProvider : ISqlDatabaseRegistryTableProvider
        {
            // Not SingleInstance, so each resolve builds a new updater and reads the connection
            // string at that time.
            builder.Register(c => new SqlDatabaseUpdater(c.Resolve<TUpdateProviderFactory>(), c.Resolve<TRegistryTableProvider>(),
                getConnectionString(c), databaseName, updaters));
        }
    }
}
