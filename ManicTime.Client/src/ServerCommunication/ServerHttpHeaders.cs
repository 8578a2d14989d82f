using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Headers sent on every server request: the application, its version and this device. The
    /// server learns the publishing device's environment from X-Environment-Id.
    /// </summary>
    public class ServerHttpHeaders
    {
        private readonly IDeviceInfoReader _deviceInfoReader;

        public ServerHttpHeaders(IDeviceInfoReader deviceInfoReader)
        {
            _deviceInfoReader = deviceInfoReader;
        }

        /// <summary>
        /// Called for every request; any caching is left to the reader.
        /// </summary>
        public async Task<KeyValuePair<string, string>[]> GetHeadersAsync(CancellationToken cancellationToken)
        {
            var deviceInfo = await _deviceInfoReader.GetDeviceInfoAsync(cancellationToken).ConfigureAwait(false);
            // These come first, so default and per-request headers with the same names add values
            // rather than replace these.
            return new[]
            {
                new KeyValuePair<string, string>("X-Application", SystemInfo.Current.ApplicationName),
                new KeyValuePair<string, string>("X-Application-Version", SystemInfo.Current.ApplicationVersion.ToString()),
                new KeyValuePair<string, string>("X-Environment-Id", deviceInfo.EnvironmentId),
                new KeyValuePair<string, string>("X-Device-Name", deviceInfo.DeviceName)
            };
        }
    }
}
