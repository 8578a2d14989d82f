/*
 * Registers the services for a SQLite-backed document database. These are the shared SQLite
 * storage, a document database keyed by the connection string from
 * SQLiteDocumentDatabaseConnectionStringProvider, and a single DocumentDatabase. That
 * DocumentDatabase combines the SQLite provider, a SqlDocumentDatabase with sequence support, and
 * the same connection string.
 */
using Autofac;
using Shared.Storage.Databases;
using Shared.Storage.DocumentDb;
using Shared.Storage.SQLite.DocumentDb;

namespace Shared.Storage.SQLite
{
    [DatabaseServiceProvider("SQLite", "Document")]
    public class SQLiteDocumentDatabaseServiceProvider : IDatabaseServiceProvider
    {
        public void RegisterServices(ContainerBuilder builder)
        {
            builder.RegisterSQLiteStorage();

            builder.RegisterSQLiteDocumentDatabase(c => c.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString);
            builder.RegisterType<SQLiteDocumentDatabaseConnectionStringProvider>().SingleInstance();

            builder.Register(c =>
                    new DocumentDatabase(c.Resolve<SQLiteDatabaseProvider>(), new SqlDocumentDatabase(
                        c.Resolve<SQLiteDocumentDatabaseProvider>(), c.Resolve<SQLiteSequence>()),
                        c.Resolve<SQLiteDocumentDatabaseConnectionStringProvider>().ConnectionString))
                .SingleInstance();
        }
    }
}
