namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IApplicationMonitor
    {
        /// <summary>
        /// Null when no application is frontmost.
        /// </summary>
        ActiveApplication GetActiveApplication();
    }
}
