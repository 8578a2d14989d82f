using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.SQLite.DatabaseRegistry
{
    /// <summary>
    /// Insert or replace keeps one row per database name, because DatabaseName is the primary key.
    /// </summary>
    public class SQLiteDatabaseRegistryTableProvider : ISqlDatabaseRegistryTableProvider
    {
        public string CreateTableSql => "create table if not exists DatabaseRegistry(DatabaseName text primary key, Version text not null)";

        /// <summary>
        /// Returns no row for a database name that was never registered.
        /// </summary>
        public string GetVersionSql => "select Version from DatabaseRegistry where DatabaseName = @DatabaseName";

        public string SetVersionSql => "insert or replace into DatabaseRegistry(DatabaseName, Version) values(@DatabaseName, @Version)";
    }
}
