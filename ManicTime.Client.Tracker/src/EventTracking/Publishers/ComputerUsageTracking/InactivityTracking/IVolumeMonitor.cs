namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking
{
    public interface IVolumeMonitor
    {
        /// <summary>
        /// Above zero while sound plays, which counts as use.
        /// </summary>
        double GetVolume();
    }
}
