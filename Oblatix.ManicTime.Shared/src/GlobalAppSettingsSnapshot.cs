using System.IO;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Settings of one JSON file. Keys are flat top-level names, e.g. "tracking.localStore.maxLogSize";
    /// databases are set as {"databases": {name: {type: {"name": ..., "connectionString": ...}}}}.
    /// </summary>
    public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        private readonly JObject _json;
        private readonly string _settingsFolder;

        public GlobalAppSettingsSnapshot(JObject json, string settingsFilePath)
        {
            _json = json;
            _settingsFolder = Path.GetDirectoryName(Path.GetFullPath(settingsFilePath));
        }

        public T Get<T>(string key)
        {
            var token = _json[key];
            return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
        }

        /// <summary>
        /// "dataDir", relative to the settings file's folder; that folder when unset. Created if absent.
        /// </summary>
        public string DataDir()
        {
            var dataDir = Get<string>("dataDir");
            var path = dataDir == null ? _settingsFolder : Path.GetFullPath(Path.Combine(_settingsFolder, dataDir));
            Directory.CreateDirectory(path);
            return path;
        }

        public string LogsDir()
        {
            return Directory.CreateDirectory(Path.Combine(DataDir(), "Logs")).FullName;
        }

        public string TempDir()
        {
            return Directory.CreateDirectory(Path.Combine(DataDir(), "Temp")).FullName;
        }

        public string GetConnectionString(string databaseName, string databaseType)
        {
            return GetDatabaseSetting(databaseName, databaseType, "connectionString");
        }

        public string GetDatabaseSetting(string databaseName, string databaseType, string name)
        {
            var database = ((_json["databases"] as JObject)?[databaseName] as JObject)?[databaseType] as JObject;
            return (string)database?[name];
        }
    }
}
