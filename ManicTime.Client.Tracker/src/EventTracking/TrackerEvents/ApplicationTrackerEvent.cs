using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.TrackerEvents
{
    /// <summary>
    /// The application in use at Time; Process is null when no application is frontmost.
    /// </summary>
    public class ApplicationTrackerEvent : TrackerEvent
    {
        public ActiveProcess Process { get; }

        public string WindowTitle { get; }

        public DocumentInfo Document { get; }

        public ApplicationTrackerEvent(DateTimeOffset time, ActiveProcess process, string windowTitle, DocumentInfo document)
            : base(time)
        {
            Process = process;
            WindowTitle = windowTitle;
            Document = document;
        }
    }
}
