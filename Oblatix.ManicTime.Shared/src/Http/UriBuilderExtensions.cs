using System;

namespace Oblatix.ManicTime.Shared.Http
{
    public static class UriBuilderExtensions
    {
        /// <summary>
        /// Appends name=value, url-encoded, to the query; a null value adds nothing.
        /// </summary>
        public static UriBuilder WithQueryParameter(this UriBuilder builder, string name, string value)
        {
            if (value == null)
            {
                return builder;
            }

            var parameter = $"{QueryStringHelper.UrlEncode(name)}={QueryStringHelper.UrlEncode(value)}";
            var query = builder.Query.TrimStart('?');
            builder.Query = query.Length == 0 ? parameter : $"{query}&{parameter}";
            return builder;
        }
    }
}
