using System;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpResponse
    {
        public HttpStatusCode StatusCode { get; }

        public HttpResponseHeaders Headers { get; }

        public ServerHttpResponse(HttpStatusCode statusCode, HttpResponseHeaders headers)
        {
            StatusCode = statusCode;
            Headers = headers;
        }
    }

    /// <summary>
    /// A response with its body read into Resource; null for an empty body.
    /// </summary>
    public class ServerHttpResponse<T> : ServerHttpResponse
    {
        public T Resource { get; }

        /// <summary>
        /// Set instead of thrown when the request asked not to throw on a body that cannot be read.
        /// </summary>
        public Exception ResourceDeserializationException { get; }

        public ServerHttpResponse(T resource, HttpStatusCode statusCode, HttpResponseHeaders headers, Exception resourceDeserializationException)
            : base(statusCode, headers)
        {
            Resource = resource;
            ResourceDeserializationException = resourceDeserializationException;
        }

        /// <summary>
        /// The quoted header value, as the server sent it.
        /// </summary>
        public string ETag => GetHeader("ETag");

        /// <summary>
        /// Null when the server does not say.
        /// </summary>
        public Version ServerVersion => Version.TryParse(GetHeader("X-Server-Version"), out var version) ? version : null;

        public string ServerEnvironmentId => GetHeader("X-Server-Environment-Id");

        public ServerHttpResponse<TNew> WithResource<TNew>(TNew resource)
        {
            return new ServerHttpResponse<TNew>(resource, StatusCode, Headers, null);
        }

        private string GetHeader(string name)
        {
            return Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;
        }
    }
}
