using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    /// <summary>
    /// SQLite through Microsoft.Data.Sqlite, which brings the native library for each platform.
    /// </summary>
    public class MicrosoftDataSqliteDatabaseProvider : ISQLiteDatabaseProvider
    {
        /// <summary>
        /// SQLite creates a missing database file but not its folder, so the folder is made first.
        /// The connection is returned unopened.
        /// </summary>
        public DbConnection CreateConnection(string connectionString)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetDatabasePath(connectionString)));
            return new SqliteConnection(connectionString);
        }

        /// <summary>
        /// A relative Data Source resolves against the process's current directory.
        /// </summary>
        public string GetDatabasePath(string connectionString)
        {
            return Path.GetFullPath(new SqliteConnectionStringBuilder(connectionString).DataSource);
        }

        /// <summary>
        /// Any exception that is not a SqliteException reaches the switch as a null code and gives
        /// null. Codes 5 and 6 both count as Busy.
        /// </summary>
        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            switch ((ex as SqliteException)?.SqliteErrorCode)
            {
                case 5:
                case 6:
                    return SqlDatabaseExceptionType.Busy;
                case 19:
                    return SqlDatabaseExceptionType.ConstraintViolation;
                default:
                    return null;
            }
        }
    }
}
