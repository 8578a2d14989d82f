namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Where a server timeline's master lives: on this device or on the server.
    /// </summary>
    public static class TimelineHome
    {
        public const string Device = "Device";

        public const string Server = "Server";
    }
}
