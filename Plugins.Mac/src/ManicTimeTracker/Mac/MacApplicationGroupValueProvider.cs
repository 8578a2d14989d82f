using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTimeTracker.Mac
{
    /// <summary>
    /// Application groups on macOS: an application is its bundle, so the base rules (key from the
    /// bundle's file name) apply as they are.
    /// </summary>
    public class MacApplicationGroupValueProvider : ApplicationGroupValueProvider
    {
    }
}
