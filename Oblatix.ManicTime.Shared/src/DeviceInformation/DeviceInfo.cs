namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    /// <summary>
    /// Sent on server requests as X-Environment-Id and X-Device-Name.
    /// </summary>
    public class DeviceInfo
    {
        public string EnvironmentId { get; set; }

        public string DeviceName { get; set; }
    }
}
