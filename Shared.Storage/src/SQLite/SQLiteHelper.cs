/*
 * Makes a "Data Source=<full path>" connection string, resolving a relative path against the
 * current directory.
 */
using System.IO;

namespace Shared.Storage.SQLite
{
    public static class SQLiteHelper
    {
        public static string CreateConnectionString(string databasePath)
        {
            return string.Format("Data Source={0}", Path.GetFullPath(databasePath));
        }
    }
}
