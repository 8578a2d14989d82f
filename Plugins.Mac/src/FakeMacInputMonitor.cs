using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;
using Oblatix.ManicTime.Shared;

namespace Plugins.Mac
{
    public class FakeMacInputMonitor : IInputMonitor
    {
        #region Implementation on IInputMonitor

        /// <summary>
        /// The current time changes on every call, so the hash always differs and the user never
        /// appears idle.
        /// </summary>
        public int GetLastInputHash()
        {
            return Clock.DateTimeNow().GetHashCode();
        }

        #endregion
    }
}
