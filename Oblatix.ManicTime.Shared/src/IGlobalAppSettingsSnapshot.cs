namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Read-only view of the application settings at one moment.
    /// </summary>
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>
        /// A missing key or a JSON null gives default(T).
        /// </summary>
        T Get<T>(string key);

        string DataDir();

        string LogsDir();

        string TempDir();

        /// <summary>
        /// Null when the database has no connection string set.
        /// </summary>
        string GetConnectionString(string databaseName, string databaseType);

        /// <summary>
        /// Null when the setting is not set.
        /// </summary>
        string GetDatabaseSetting(string databaseName, string databaseType, string name);
    }
}
