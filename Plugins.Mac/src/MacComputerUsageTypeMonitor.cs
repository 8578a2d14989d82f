using System;
using Foundation;
using AppKit;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using Oblatix.ManicTime.Shared.Logging;

namespace Plugins.Mac
{
    /// <summary>
    /// Turns workspace sleep and wake notifications and distributed lock and unlock notifications
    /// into ComputerUsageTypeChanged events.
    /// </summary>
    public class MacComputerUsageTypeMonitor : IComputerUsageTypeMonitor
    {
        #region Constructors

        public MacComputerUsageTypeMonitor()
        {
            // Workspace events such as sleep, wake and power off are posted only on the workspace
            // notification center, not on the default center.
            NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(new NSString("NSWorkspaceScreensDidWakeNotification"), (note) =>
            {
                OnScreenDidWake(note);
            });

            NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(new NSString("NSWorkspaceWillPowerOffNotification"), (note) =>
            {
                OnPowerOff(note);
            });

            NSWorkspace.SharedWorkspace.NotificationCenter.AddObserver(new NSString("NSWorkspaceScreensDidSleepNotification"), (note) =>
            {
                OnScreensDidSleep(note);
            });

            // Lock and unlock are distributed notifications, so they have to be observed on the
            // distributed center.
            NSDistributedNotificationCenter.DefaultCenter.AddObserver(new NSString("com.apple.screenIsLocked"), (note) =>
            {
                OnIsLocked(note);
            });

            NSDistributedNotificationCenter.DefaultCenter.AddObserver(new NSString("com.apple.screenIsUnlocked"), (note) =>
            {
                OnIsUnlocked(note);
            });
        }

        #endregion

        #region Private methods

        private void OnScreenDidWake(NSNotification notification)
        {
            ApplicationLog.WriteInfo("OnDidWake");

            this.ComputerUsageTypeChanged(this, new ComputerUsageTypeChangedEventArgs(
               new ComputerUsageTypeMonitorState(ComputerUsageType.Active, null, "OnDidAwake")));
        }

        private void OnPowerOff(NSNotification notification)
        {
            ApplicationLog.WriteInfo("OnPowerOff");

            this.ComputerUsageTypeChanged(this, new ComputerUsageTypeChangedEventArgs(
                new ComputerUsageTypeMonitorState(ComputerUsageType.Inactive, null, "OnPowerOff")));
        }

        /// <summary>
        /// This handler receives the screens-did-sleep notification, so the screen is already
        /// asleep when it runs.
        /// </summary>
        private void OnScreensDidSleep(NSNotification notification)
        {
            ApplicationLog.WriteInfo("OnWillSleep");

            this.ComputerUsageTypeChanged(this, new ComputerUsageTypeChangedEventArgs(
              new ComputerUsageTypeMonitorState(ComputerUsageType.Inactive, null, "OnWillSleep")));
        }

        private void OnIsLocked(NSNotification notification)
        {
            ApplicationLog.WriteInfo("OnIsLocked");

            this.ComputerUsageTypeChanged(this, new ComputerUsageTypeChangedEventArgs(
               new ComputerUsageTypeMonitorState(ComputerUsageType.Locked, null, "OnIsLocked")));
        }

        private void OnIsUnlocked(NSNotification notification)
        {
            ApplicationLog.WriteInfo("OnIsUnlocked");

            this.ComputerUsageTypeChanged(this, new ComputerUsageTypeChangedEventArgs(
                new ComputerUsageTypeMonitorState(ComputerUsageType.Unlocked, null, "OnIsUnlocked")));
        }

        #endregion

        #region Implementation on IComputerUsageTypeMonitor

        /// <summary>
        /// Initialised with an empty delegate so the handlers can raise the event without checking
        /// for null.
        /// </summary>
        public event EventHandler<ComputerUsageTypeChangedEventArgs> ComputerUsageTypeChanged = delegate { };

        public string GetRemoteClientAddress()
        {
            return null;
        }

        /// <summary>
        /// No state is queried; the state always starts as Unknown until the first notification
        /// arrives.
        /// </summary>
        public ComputerUsageTypeMonitorState GetCurrentState()
        {
            return new ComputerUsageTypeMonitorState(ComputerUsageType.Unknown, null, "Init");
        }
        #endregion
    }
}
