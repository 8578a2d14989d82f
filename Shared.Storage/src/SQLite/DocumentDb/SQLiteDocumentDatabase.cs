using System;
using Autofac;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.SQLite.DocumentDb
{
    public class SQLiteDocumentDatabaseProvider : ISqlDocumentDatabaseProvider
    {
        public int MaxParameterCount => 999;
    }

    public class SQLiteDocumentDatabaseConnectionStringProvider
    {
        public string ConnectionString { get; }

        public SQLiteDocumentDatabaseConnectionStringProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            ConnectionString = appSettingsSnapshot.GetSQLiteConnectionString("Document", "SQLite");
        }
    }

    public static class SQLiteDocumentDatabaseContainerBuilderExtensions
    {
        /// <summary>
        /// Registers the Document schema updater for the file; the registry table keeps a second
        /// registration for the same file from running it twice.
        /// </summary>
        public static void RegisterSQLiteDocumentDatabase(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString)
        {
            builder.RegisterDatabaseUpdater(getConnectionString, "Document",
                new SqlScriptDatabaseVersionUpdater(new Version(1, 0, 0, 0), null, null, null));
        }
    }
}
