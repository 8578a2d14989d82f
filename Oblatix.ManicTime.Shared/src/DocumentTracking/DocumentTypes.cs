namespace Oblatix.ManicTime.Shared.DocumentTracking
{
    /// <summary>
    /// Kinds of tracked documents.
    /// </summary>
    public static class DocumentTypes
    {
        public const string WebSite = "WebSite";

        public const string File = "File";
    }
}
