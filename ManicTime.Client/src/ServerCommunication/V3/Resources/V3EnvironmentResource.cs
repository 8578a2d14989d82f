/*
 * Holds a system environment's seven descriptive strings in a flat, settable shape for V3 server
 * resources, filled by Create from a SystemEnvironment.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentResource
    {
        public string Application { get; set; }

        public string DeviceAddress { get; set; }

        public string DeviceName { get; set; }

        public string DeviceSystemName { get; set; }

        public string DotNet { get; set; }

        public string EnvironmentId { get; set; }

        public string OperatingSystem { get; set; }

        /// <summary>
        /// Field-by-field copy of a SystemEnvironment. Unlike the change and schema factories, a
        /// null environment throws instead of giving null.
        /// </summary>
        public static V3EnvironmentResource Create(SystemEnvironment environment)
        {
            // Each string is copied as-is, with no trimming, defaulting or null checks, so a null
            // or empty value on the source stays null or empty here; adding a field to
            // SystemEnvironment needs a matching property and line.
            return new V3EnvironmentResource
            {
                Application = environment.Application,
                DeviceAddress = environment.DeviceAddress,
                DeviceName = environment.DeviceName,
                DeviceSystemName = environment.DeviceSystemName,
                DotNet = environment.DotNet,
                EnvironmentId = environment.EnvironmentId,
                OperatingSystem = environment.OperatingSystem,
            };
        }
    }
}
