using System;
using System.Data.Common;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    /// <summary>
    /// The platform's SQLite: exactly one implementation is loaded.
    /// </summary>
    public interface ISQLiteDatabaseProvider
    {
        DbConnection CreateConnection(string connectionString);

        string GetDatabasePath(string connectionString);

        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
    }
}
