using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Databases.Sql.Timelines;

namespace Shared.Storage.SQLite.Timelines
{
    public class SQLiteTimelineDatabaseProvider : ISqlTimelineDatabaseProvider
    {
        public string ConnectionString { get; }

        /// <summary>
        /// The connection string is read once here, so later changes to the settings are not seen.
        /// </summary>
        public SQLiteTimelineDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("Timeline", "SQLite");
        }
    }
}
