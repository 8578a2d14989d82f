using System;
using System.Data.Common;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite.Windows
{
    /// <summary>
    /// Keeps the database it came from next to the connection. The releaseConnection action is
    /// handed to the base class, which decides when it runs.
    /// </summary>
    public class SQLiteDatabaseConnection : DatabaseConnection
    {
        public SQLiteDatabase Database { get; }

        public SQLiteDatabaseConnection(SQLiteDatabase database, DbConnection connection, Action<DbConnection> releaseConnection)
            : base(connection, releaseConnection)
        {
            Database = database;
        }
    }

    public class SQLiteDatabaseTransaction : DatabaseTransaction
    {
        public SQLiteDatabase Database { get; }

        public SQLiteDatabaseTransaction(SQLiteDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
            : base(transaction, releaseConnection)
        {
            Database = database;
        }
    }
}
