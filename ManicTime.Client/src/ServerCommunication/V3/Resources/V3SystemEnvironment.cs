/*
 * Identifies a system environment by id and device name.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3SystemEnvironment
    {
        public string EnvironmentId { get; set; }

        public string DeviceName { get; set; }
    }
}
