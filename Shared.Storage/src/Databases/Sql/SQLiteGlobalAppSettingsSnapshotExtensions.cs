/*
 * Builds the SQLite connection string for a named database from the app settings. A connection
 * string that is configured in the settings is used as it is. Otherwise the file name comes from
 * the database's "name" setting, or from the default, and is placed in the data directory.
 */
using System.IO;
using Oblatix.ManicTime.Shared;
using Shared.Storage.SQLite;

namespace Shared.Storage.Databases.Sql
{
    public static class SQLiteGlobalAppSettingsSnapshotExtensions
    {
        public static string GetSQLiteConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseName,
            string databaseType, string defaultDatabaseFileName = "ManicTimeCore.db")
        {
            var connectionString = appSettingsSnapshot.GetConnectionString(databaseName, databaseType);

            if (connectionString == null)
            {
                // Example: with no connection string and no "name" setting, the result points at
                // ManicTimeCore.db inside DataDir().
                var databaseFileName = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "name")
                    ?? defaultDatabaseFileName;

                connectionString = SQLiteHelper.CreateConnectionString(
                    Path.Combine(appSettingsSnapshot.DataDir(), databaseFileName));
            }

            return connectionString;
        }
    }
}
