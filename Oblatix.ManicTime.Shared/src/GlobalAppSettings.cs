using System;
using System.IO;
using System.Reactive.Subjects;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// The settings file: read at construction, re-read on each change of the file, and each new
    /// content is emitted on ObserveUpdates().
    /// </summary>
    public class GlobalAppSettings : IDisposable
    {
        private readonly string _filePath;
        private readonly object _reloadLock = new object();
        private readonly Subject<GlobalAppSettingsSnapshot> _updates = new Subject<GlobalAppSettingsSnapshot>();
        private readonly FileSystemWatcher _watcher;
        private JObject _json;
        private volatile GlobalAppSettingsSnapshot _snapshot;

        public GlobalAppSettings(string settingsFilePath)
        {
            _filePath = Path.GetFullPath(settingsFilePath);
            _json = Read();
            _snapshot = new GlobalAppSettingsSnapshot(_json, _filePath);

            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_filePath), Path.GetFileName(_filePath));
            _watcher.Changed += (_, __) => Reload();
            _watcher.Created += (_, __) => Reload();
            _watcher.Renamed += (_, __) => Reload();
            _watcher.EnableRaisingEvents = true;
        }

        public GlobalAppSettingsSnapshot GetSnapshot()
        {
            return _snapshot;
        }

        public IObservable<GlobalAppSettingsSnapshot> ObserveUpdates()
        {
            return _updates;
        }

        public void Dispose()
        {
            _watcher.Dispose();
        }

        private JObject Read()
        {
            return JObject.Parse(File.ReadAllText(_filePath));
        }

        private void Reload()
        {
            lock (_reloadLock)
            {
                // An editor may still be writing the file; a few tries give it time to finish.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        var json = Read();
                        // One save raises several watcher events; only a new content is emitted.
                        if (JToken.DeepEquals(json, _json))
                        {
                            return;
                        }

                        _json = json;
                        _snapshot = new GlobalAppSettingsSnapshot(json, _filePath);
                        break;
                    }
                    catch (Exception ex) when (ex is IOException || ex is JsonException || ex is UnauthorizedAccessException)
                    {
                        if (attempt == 5)
                        {
                            // The previous settings stay in force.
                            ApplicationLog.WriteError(ex);
                            return;
                        }

                        Thread.Sleep(200);
                    }
                }

                _updates.OnNext(_snapshot);
            }
        }
    }
}
