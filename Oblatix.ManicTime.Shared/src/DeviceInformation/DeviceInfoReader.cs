using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    /// <summary>
    /// This device's environment id is created once and kept in &lt;DataDir&gt;/EnvironmentId; the
    /// device name is the machine name. Read once, then cached.
    /// </summary>
    public class DeviceInfoReader : IDeviceInfoReader
    {
        private readonly IGlobalAppSettingsSnapshot _settings;
        private readonly object _lock = new object();
        /// <summary>
        /// Null until the first call, then the same completed task for the rest of the process.
        /// </summary>
        private Task<DeviceInfo> _deviceInfo;

        public DeviceInfoReader(IGlobalAppSettingsSnapshot settings)
        {
            _settings = settings;
        }

        public Task<DeviceInfo> GetDeviceInfoAsync(CancellationToken cancellationToken)
        {
            lock (_lock)
            {
                // The file is read synchronously under the lock, so concurrent first callers touch
                // it once. An IO error throws here and leaves the cache empty for the next call.
                return _deviceInfo ??= Task.FromResult(new DeviceInfo { EnvironmentId = ReadOrCreateEnvironmentId(), DeviceName = Environment.MachineName });
            }
        }

        private string ReadOrCreateEnvironmentId()
        {
            var path = Path.Combine(_settings.DataDir(), "EnvironmentId");
            // An empty or whitespace-only file counts as missing and is overwritten with a new id.
            var environmentId = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (environmentId.Length == 0)
            {
                // "N" gives 32 hex digits without hyphens.
                environmentId = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, environmentId);
            }

            return environmentId;
        }
    }
}
