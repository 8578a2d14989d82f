using System;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking
{
    /// <summary>
    /// Lock, unlock, sleep and wake of the computer.
    /// </summary>
    public interface IComputerUsageTypeMonitor
    {
        event EventHandler<ComputerUsageTypeChangedEventArgs> ComputerUsageTypeChanged;

        string GetRemoteClientAddress();

        ComputerUsageTypeMonitorState GetCurrentState();
    }
}
