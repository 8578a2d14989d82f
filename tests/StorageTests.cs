using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite;
using Xunit;

namespace Tests
{
    public class StorageTests
    {
        /// <summary>
        /// Reserving five values from an unused name returns the first of the block (1) and sets
        /// the current value to its last (5). The next reservation then starts at 6. Deleting
        /// reports whether the name existed.
        /// </summary>
        [Fact]
        public async Task SequenceStartsAtOneReservesBlocksAndDeletesOnlyExistingNames()
        {
            using (var data = new TestData())
            using (var container = data.BuildStorageContainer())
            {
                var database = container.Resolve<SQLiteDatabaseProvider>().GetNonConnectionPooledDatabase(SQLiteHelper.CreateConnectionString(Path.Combine(data.DataDir, "ManicTimeCore.db")));
                var sequence = container.Resolve<SQLiteSequence>();
                using (var connection = await database.OpenConnectionAsync(CancellationToken.None))
                {
                    // A name that was never used has no current value, not zero.
                    Assert.Null(await sequence.GetCurrentValueAsync(connection, "s", CancellationToken.None));
                    Assert.Equal(1, await sequence.GetNextValueAsync(connection, "s", 5, true, CancellationToken.None));
                    Assert.Equal(5, await sequence.GetCurrentValueAsync(connection, "s", CancellationToken.None));
                    // The second block follows the stored current value of 5, so it begins at 6
                    // and covers 6 to 10.
                    Assert.Equal(6, await sequence.GetNextValueAsync(connection, "s", 5, true, CancellationToken.None));
                    Assert.True(await sequence.DeleteAsync(connection, "s", CancellationToken.None));
                    // Deleting a name that was never created returns false rather than throwing.
                    Assert.False(await sequence.DeleteAsync(connection, "missing", CancellationToken.None));
                }
            }
        }

        /// <summary>
        /// A row committed through a non-pooled database on a file must be visible through the
        /// pooled database for the same connection string.
        /// </summary>
        [Fact]
        public async Task PooledAndUnpooledDatabasesUseTheFile()
        {
            using (var data = new TestData())
            using (var provider = new SQLiteDatabaseProvider(new MicrosoftDataSqliteDatabaseProvider()))
            {
                var connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(data.DataDir, "pool.db"));
                using (var transaction = await provider.GetNonConnectionPooledDatabase(connectionString).StartTransactionAsync(CancellationToken.None))
                {
                    await transaction.ExecuteNonQueryAsync("create table T(V integer)", null, CancellationToken.None);
                    await transaction.ExecuteNonQueryAsync("insert into T(V) values(@V)", new[] { DbQueryParameter.Create("V", 7) }, CancellationToken.None);
                    await transaction.CommitAsync(CancellationToken.None);
                }

                var pooled = ((ISqlDatabaseProvider)provider).GetDatabase(connectionString);
                // The provider hands back one pooled instance per connection string, not a new one
                // per call.
                Assert.Same(pooled, ((ISqlDatabaseProvider)provider).GetDatabase(connectionString));
                // Twenty concurrent opens all draw on that one pool, and each must see the
                // committed value 7.
                var reads = Enumerable.Range(0, 20).Select(async _ =>
                {
                    using (var connection = await pooled.OpenConnectionAsync(CancellationToken.None))
                    {
                        return (await connection.ExecuteScalarAsync("select V from T", null, CancellationToken.None)).AsInt32();
                    }
                });
                Assert.All(await Task.WhenAll(reads), v => Assert.Equal(7, v));
                // The pool is closed before the provider is disposed, so its connections release
                // the file first.
                await provider.CloseConnectionPoolAsync(CancellationToken.None);
            }
        }

        /// <summary>
        /// A connection string set in the settings wins. Otherwise the database name is taken
        /// relative to the data directory. Otherwise the default ManicTimeCore.db in that directory
        /// is used.
        /// </summary>
        [Fact]
        public void ConnectionStringComesFromSettingThenFileNameThenDefault()
        {
            using (var data = new TestData())
            {
                Assert.Equal(SQLiteHelper.CreateConnectionString(Path.Combine(data.DataDir, "ManicTimeCore.db")),
                    new GlobalAppSettings(data.SettingsPath).GetSnapshot().GetSQLiteConnectionString("Timeline", "SQLite"));

                data.WriteSettings(new { databases = new { Timeline = new { SQLite = new { name = "work.db" } } } });
                Assert.Equal(SQLiteHelper.CreateConnectionString(Path.Combine(data.DataDir, "work.db")),
                    new GlobalAppSettings(data.SettingsPath).GetSnapshot().GetSQLiteConnectionString("Timeline", "SQLite"));

                data.WriteSettings(new { databases = new { Timeline = new { SQLite = new { name = "work.db", connectionString = "Data Source=/tmp/x.db" } } } });
                Assert.Equal("Data Source=/tmp/x.db", new GlobalAppSettings(data.SettingsPath).GetSnapshot().GetSQLiteConnectionString("Timeline", "SQLite"));
            }
        }

        [Fact]
        public void UpdatersOfBothProvidersRunTwiceOnOneFile()
        {
            using (var data = new TestData())
            {
                using (var container = data.BuildStorageContainer())
                {
                    // Two updaters target Document and one targets Timeline, and all three write
                    // to the same file.
                    Assert.Equal(new[] { "Document", "Document", "Timeline" },
                        container.Resolve<IEnumerable<SqlDatabaseUpdater>>().Select(u => u.DatabaseName).OrderBy(n => n));
                    // Each update is awaited before the next one starts, so two updaters never
                    // migrate the file at the same time.
                    container.Resolve<IEnumerable<SqlDatabaseUpdater>>().ToList().ForEach(u => u.UpdateAsync(CancellationToken.None).Wait());
                }

                using (var connection = new SqliteConnection(SQLiteHelper.CreateConnectionString(Path.Combine(data.DataDir, "ManicTimeCore.db"))))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = "select group_concat(DatabaseName || '=' || Version) from (select * from DatabaseRegistry order by DatabaseName)";
                    // The registry keeps one row per database name, so the two Document updaters
                    // leave a single Document row.
                    Assert.Equal("Document=1.0.0.0,Timeline=1.0.0.0", command.ExecuteScalar());
                }
            }
        }
    }
}
