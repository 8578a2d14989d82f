namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking
{
    public interface IInputMonitor
    {
        /// <summary>
        /// A value other than the previous one means new input.
        /// </summary>
        int GetLastInputHash();
    }
}
