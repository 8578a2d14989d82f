using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;

namespace Plugins.Mac
{
    public class MacVolumeMonitor : IVolumeMonitor
    {
        #region Implementation on IVolumeMonitor

        /// <summary>
        /// Always returns 0, so volume never counts as activity.
        /// </summary>
        public double GetVolume()
        {
            return 0;
        }
        #endregion
    }
}
