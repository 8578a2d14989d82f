namespace Oblatix.ManicTime.Common.Servers.Web
{
    public static class MediaTypes
    {
        /// <summary>
        /// Media type for form bodies of name=value pairs.
        /// </summary>
        public const string FormUrlEncoded = "application/x-www-form-urlencoded";
    }
}
