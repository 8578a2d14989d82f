using System;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Shared.DeviceInformation;

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// Describes the device and application that wrote a timeline or its changes.
    /// </summary>
    public class SystemEnvironment
    {
        public string Application { get; set; }

        public string DeviceAddress { get; set; }

        public string DeviceName { get; set; }

        public string DeviceSystemName { get; set; }

        public string DotNet { get; set; }

        public string EnvironmentId { get; set; }

        public string OperatingSystem { get; set; }

        public static SystemEnvironment CreateCurrent(SystemInfo info, DeviceInfo device)
        {
            return new SystemEnvironment
            {
                Application = $"{info.ApplicationName} {info.ApplicationVersion}",
                // The machine's host name is its address on the local network.
                DeviceAddress = Environment.MachineName,
                DeviceName = device.DeviceName,
                DeviceSystemName = Environment.MachineName,
                DotNet = RuntimeInformation.FrameworkDescription,
                EnvironmentId = device.EnvironmentId,
                OperatingSystem = RuntimeInformation.OSDescription
            };
        }
    }
}
