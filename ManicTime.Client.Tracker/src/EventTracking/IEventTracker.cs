using System;
using ManicTime.Client.Tracker.EventTracking.TrackerEvents;

namespace ManicTime.Client.Tracker.EventTracking
{
    /// <summary>
    /// Pushes tracker events to Observe subscribers between Start and Stop.
    /// </summary>
    public interface IEventTracker
    {
        IObservable<TrackerEvent> Observe();

        void Start();

        void Stop();
    }
}
