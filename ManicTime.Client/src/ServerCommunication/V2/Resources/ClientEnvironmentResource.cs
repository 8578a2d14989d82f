namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    /// <summary>
    /// The device a client state comes from.
    /// </summary>
    public class ClientEnvironmentResource
    {
        public string EnvironmentId { get; set; }

        public string DeviceName { get; set; }
    }
}
