using System;

namespace Oblatix.ManicTime.Shared.Http
{
    public static class QueryStringHelper
    {
        /// <summary>
        /// Escapes everything but unreserved characters, so '&amp;' and '=' are safe in a query or form body.
        /// </summary>
        public static string UrlEncode(string s)
        {
            return Uri.EscapeDataString(s);
        }
    }
}
