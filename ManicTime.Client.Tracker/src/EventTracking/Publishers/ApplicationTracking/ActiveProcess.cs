namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>
    /// The process of the frontmost application; every value but the id may be null.
    /// </summary>
    public class ActiveProcess
    {
        public int ProcessId { get; }

        /// <summary>
        /// The fallback group key when FileName yields no file name, and the fallback group name
        /// when ProductName is null.
        /// </summary>
        public string ProcessName { get; }

        public string MainWindowTitle { get; }

        /// <summary>
        /// A path: the group keeps its last segment as key and file name, and the whole as full
        /// path.
        /// </summary>
        public string FileName { get; }

        public string Company { get; }

        public string ProductName { get; }

        public string ProductVersion { get; }

        public string Description { get; }

        public byte[] Icon16 { get; }

        public byte[] Icon32 { get; }

        public ActiveProcess(int processId, string processName, string mainWindowTitle, string fileName, string company, string productName,
            string productVersion, string description, byte[] icon16, byte[] icon32)
        {
            ProcessId = processId;
            ProcessName = processName;
            MainWindowTitle = mainWindowTitle;
            FileName = fileName;
            Company = company;
            ProductName = productName;
            ProductVersion = productVersion;
            Description = description;
            Icon16 = icon16;
            Icon32 = icon32;
        }
    }
}
