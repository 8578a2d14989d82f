using System;
using System.Reactive.Subjects;
using System.Timers;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ComputerUsageTracking.InactivityTracking;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.Tracker.EventTracking
{
    /// <summary>
    /// Reads the monitors once a second. While the computer is in use it publishes the application
    /// in use; after IdleTimeout without input it publishes Inactive as of the last input, and the
    /// next input publishes Active. Lock, unlock, sleep and wake are published as they come.
    /// </summary>
    public class EventTracker : IEventTracker
    {
        /// <summary>
        /// Input-free span after which a tick publishes Inactive, backdated to the last input. For
        /// example, last input at 10:00:00 gives Inactive at 10:00:00 on the first tick at or after
        /// 10:05:00.
        /// </summary>
        public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(5);

        private readonly IApplicationMonitor _applicationMonitor;
        private readonly IInputMonitor _inputMonitor;
        private readonly IVolumeMonitor _volumeMonitor;
        private readonly IComputerUsageTypeMonitor _computerUsageTypeMonitor;
        private readonly Subject<TrackerEvent> _events = new Subject<TrackerEvent>();
        private readonly object _lock = new object();
        private Timer _timer;
        /// <summary>
        /// Null until a tick has read a hash, so the first reading after Start never counts as
        /// input.
        /// </summary>
        private int? _lastInputHash;
        private DateTimeOffset _lastInputTime;
        private ComputerUsageType _usageType;

        public EventTracker(IApplicationMonitor applicationMonitor, IInputMonitor inputMonitor, IVolumeMonitor volumeMonitor,
            IComputerUsageTypeMonitor computerUsageTypeMonitor)
        {
            _applicationMonitor = applicationMonitor;
            _inputMonitor = inputMonitor;
            _volumeMonitor = volumeMonitor;
            _computerUsageTypeMonitor = computerUsageTypeMonitor;
        }

        public IObservable<TrackerEvent> Observe()
        {
            return _events;
        }

        public void Start()
        {
            lock (_lock)
            {
                // The computer counts as in use from the start.
                _usageType = ComputerUsageType.Active;
                _lastInputHash = null;
                // Idle time counts from Start, so Inactive comes no sooner than IdleTimeout after
                // it.
                _lastInputTime = Now();
                _computerUsageTypeMonitor.ComputerUsageTypeChanged += OnComputerUsageTypeChanged;
                // Elapsed runs on pool threads and can overlap Stop and the usage handler, so
                // every path takes _lock.
                _timer = new Timer(1000);
                _timer.Elapsed += OnTimerElapsed;
                _timer.Start();
            }
        }

        public void Stop()
        {
            lock (_lock)
            {
                _computerUsageTypeMonitor.ComputerUsageTypeChanged -= OnComputerUsageTypeChanged;
                _timer?.Dispose();
                // A null timer tells an Elapsed call already waiting on the lock that the tracker
                // has stopped.
                _timer = null;
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                lock (_lock)
                {
                    // Stop may have run while this call waited on the lock; then no tick runs.
                    if (_timer != null)
                    {
                        Tick();
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed tick is logged and the next second's tick runs as usual.
                ApplicationLog.WriteError(ex);
            }
        }

        private void Tick()
        {
            var now = Now();
            var inputHash = _inputMonitor.GetLastInputHash();
            // Input is a hash that changed since the last tick, or any volume above zero. The
            // first tick after Start only records the hash.
            var input = (_lastInputHash != null && inputHash != _lastInputHash) || _volumeMonitor.GetVolume() > 0;
            _lastInputHash = inputHash;
            if (input)
            {
                _lastInputTime = now;
                // Input ends idleness and sleep, but not a lock: unlocking does.
                if (_usageType == ComputerUsageType.Inactive)
                {
                    Publish(ComputerUsageType.Active, now, "Input");
                }
            }
            else if (_usageType == ComputerUsageType.Active && now - _lastInputTime >= IdleTimeout)
            {
                // Backdated so the idle minutes become Inactive; the generator cuts back what was
                // tracked as application time after it.
                Publish(ComputerUsageType.Inactive, _lastInputTime, "Idle");
            }

            // Checked after the state change above, so the tick that turns Inactive publishes no
            // application, and the tick that resumes does.
            if (_usageType == ComputerUsageType.Active)
            {
                var application = _applicationMonitor.GetActiveApplication();
                _events.OnNext(new ApplicationTrackerEvent(now, application?.Process, application?.WindowTitle, application?.Document));
            }
        }

        private void OnComputerUsageTypeChanged(object sender, ComputerUsageTypeChangedEventArgs e)
        {
            lock (_lock)
            {
                var now = Now();
                if (e.State.Type == ComputerUsageType.Active || e.State.Type == ComputerUsageType.Unlocked)
                {
                    // Idleness counts from the wake or unlock.
                    _lastInputTime = now;
                }

                // Unknown is dropped. Every other state, Unlocked included, is published as sent,
                // with its Source.
                if (e.State.Type != ComputerUsageType.Unknown)
                {
                    Publish(e.State.Type, now, e.State.Source);
                }
            }
        }

        private void Publish(ComputerUsageType usageType, DateTimeOffset time, string source)
        {
            // Unlocked is published as is but stored as Active, so ticks resume application events
            // and idle checks after an unlock.
            _usageType = usageType == ComputerUsageType.Unlocked ? ComputerUsageType.Active : usageType;
            _events.OnNext(new ComputerUsageTrackerEvent(time, usageType, source));
        }

        private static DateTimeOffset Now()
        {
            return new DateTimeOffset(Clock.DateTimeNow());
        }
    }
}
