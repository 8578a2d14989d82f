namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>
    /// One reading of the foreground application. ProcessApplication ends the open activity when
    /// Process is null.
    /// </summary>
    public class ActiveApplication
    {
        public ActiveProcess Process { get; }

        public string WindowTitle { get; }

        /// <summary>
        /// Null when the application shows no document.
        /// </summary>
        public DocumentInfo Document { get; }

        public ActiveApplication(ActiveProcess process, string windowTitle, DocumentInfo document)
        {
            Process = process;
            WindowTitle = windowTitle;
            Document = document;
        }
    }
}
