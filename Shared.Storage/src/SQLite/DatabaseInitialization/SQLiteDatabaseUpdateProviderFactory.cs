using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    /// <summary>
    /// Updates run on their own, unpooled connections.
    /// </summary>
    public class SQLiteDatabaseUpdateProviderFactory : ISqlDatabaseUpdateProviderFactory
    {
        private readonly SQLiteDatabaseProvider _databaseProvider;

        public SQLiteDatabaseUpdateProviderFactory(SQLiteDatabaseProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        public ISqlDatabase GetDatabase(string connectionString)
        {
            // Update connections bypass the pool, so a connection opened for an update is never
            // handed back and reused by other work.
            return _databaseProvider.GetNonConnectionPooledDatabase(connectionString);
        }
    }
}
