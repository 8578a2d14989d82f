namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking
{
    public class ComputerUsageTypeMonitorState
    {
        public ComputerUsageType Type { get; }

        public string RemoteClientAddress { get; }

        /// <summary>
        /// Published as the event's source, beside the tracker's own Input and Idle sources.
        /// </summary>
        public string Source { get; }

        public ComputerUsageTypeMonitorState(ComputerUsageType type, string remoteClientAddress, string source)
        {
            Type = type;
            RemoteClientAddress = remoteClientAddress;
            Source = source;
        }
    }
}
