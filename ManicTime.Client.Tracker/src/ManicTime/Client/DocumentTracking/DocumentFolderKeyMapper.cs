using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.DocumentTracking;

namespace ManicTime.Client.DocumentTracking
{
    public static class DocumentFolderKeyMapper
    {
        /// <summary>
        /// The DocumentTypes value of a group type (any case), or null for other types.
        /// </summary>
        public static string Get(string groupType)
        {
            return groupType.EqualsIgnoringCase(DocumentTypes.WebSite) ? DocumentTypes.WebSite
                : groupType.EqualsIgnoringCase(DocumentTypes.File) ? DocumentTypes.File
                : null;
        }
    }
}
