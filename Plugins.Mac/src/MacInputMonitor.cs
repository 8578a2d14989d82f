using System;
using System.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;
using Oblatix.ManicTime.Shared;
using static Plugins.Mac.FoundationFunctions;

namespace Plugins.Mac
{
    public class MacInputMonitor : IInputMonitor
    {
        #region Private fields

        /// <summary>
        /// MaxValue guarantees that the first call differs by more than one second and stores a
        /// real time.
        /// </summary>
        private DateTime _lastInteraction = DateTime.MaxValue;

        /// <summary>
        /// The minimum over every input type gives the time since the most recent input of any
        /// kind.
        /// </summary>
        private static InputType[] _inputTypes = Enum.GetValues<InputType>();

        #endregion

        #region Implementation on IInputMonitor

        public int GetLastInputHash()
        {
            var sinceLastEvent = _inputTypes.Min(inputType => CGEventSourceSecondsSinceLastEventType(
                CGEventSourceStateID.kCGEventSourceStateCombinedSessionState, (uint)inputType));

            // For example, if the last event was 30 seconds ago at 10:00:30, the last input time
            // is 10:00:00.
            var actualLastInput = Clock.DateTimeNow().AddSeconds(-sinceLastEvent);

            // Shifts of one second or less are ignored so that small drift in the computed time
            // does not change the hash. A new hash therefore means new input.
            if (Math.Abs((actualLastInput - _lastInteraction).TotalSeconds) > 1d)
            {
                _lastInteraction = actualLastInput;
            }

            return _lastInteraction.GetHashCode();
        }

        #endregion
    }
}
