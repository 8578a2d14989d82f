namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>
    /// A document shown by the application, e.g. a web page: group = host, name = url.
    /// </summary>
    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }

        public string DocumentName { get; set; }

        /// <summary>
        /// One of DocumentTypes.
        /// </summary>
        public string DocumentType { get; set; }
    }
}
