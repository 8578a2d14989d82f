using System;
using Oblatix.ManicTime.Shared.DocumentTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Mac
{
    public class UrlHelper
    {
        /// <summary>
        /// Returns null for a null or empty url; otherwise the host becomes the document group and
        /// the full url the document name. A relative or malformed url makes the Uri constructor
        /// throw instead of returning null.
        /// </summary>
        public static DocumentInfo GetDocumentInfoFromUrl(string url)
        {
            if (!string.IsNullOrEmpty(url))
            {
                Uri uri = new Uri(url);
                if (uri != null)
                {
                    return new DocumentInfo()
                    {
                        DocumentGroupName = uri.Host,
                        DocumentName = url,
                        DocumentType = DocumentTypes.WebSite
                    };
                }
            }
            return null;
        }
    }
}
