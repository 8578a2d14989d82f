/*
 * Immutable pair of a SQLite connection string and a flag saying whether connections to it should
 * be pooled.
 */
namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseParameters
    {
        public string ConnectionString { get; private set; }
        public bool UseConnectionPool { get; private set; }

        public SQLiteDatabaseParameters(string connectionString, bool useConnectionPool)
        {
            ConnectionString = connectionString;
            UseConnectionPool = useConnectionPool;
        }
    }
}
