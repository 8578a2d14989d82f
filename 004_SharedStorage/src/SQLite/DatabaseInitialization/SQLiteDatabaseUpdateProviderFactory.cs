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
            return _databaseProvider.GetNonConnectionPooledDatabase(connectionString);
        }
    }
}

namespace Shared.Storage.SQLite.DatabaseRegistry
{
    public class SQLiteDatabaseRegistryTableProvider : ISqlDatabaseRegistryTableProvider
    {
        public string CreateTableSql => "create table if not exists DatabaseRegistry(DatabaseName text primary key, Version text not null)";

        public string GetVersionSql => "select Version from DatabaseRegistry where DatabaseName = @DatabaseName";

        public string SetVersionSql => "insert or replace into DatabaseRegistry(DatabaseName, Version) values(@DatabaseName, @Version)";
    }
}
