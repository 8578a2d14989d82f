using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking
{
    /// <summary>
    /// EventTracker reads only State.Type and State.Source from it.
    /// </summary>
    public class ComputerUsageTypeChangedEventArgs : EventArgs
    {
        public ComputerUsageTypeMonitorState State { get; }

        public ComputerUsageTypeChangedEventArgs(ComputerUsageTypeMonitorState state)
        {
            State = state;
        }
    }
}
