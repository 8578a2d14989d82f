namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// Debug is 0 and so the default value.
    /// </summary>
    public enum LogEntryType
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
