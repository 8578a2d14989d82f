/*
 * Gives the timeline file's document store a type of its own by subclassing DocumentDatabase
 * without adding any members.
 */
using Shared.Storage.Databases.Sql;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// The document database of the timeline file.
    /// </summary>
    public class TimelineDocumentDatabase : DocumentDatabase
    {
        /// <summary>
        /// Passes the provider, SQL document database and connection string to the base constructor
        /// unchanged; nothing is stored or checked here.
        /// </summary>
        public TimelineDocumentDatabase(ISqlDatabaseProvider databaseProvider, SqlDocumentDatabase sqlDocumentDatabase, string connectionString)
            : base(databaseProvider, sqlDocumentDatabase, connectionString)
        {
        }
    }
}
