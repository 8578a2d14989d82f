using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// What ServerHttpClientSender sends; built fluently.
    /// </summary>
    public class ServerHttpRequest
    {
        public ServerHttpRequest(HttpMethod method, string url)
        {
            Method = method;
            Url = url;
        }

        /// <summary>
        /// The content is sent as JSON with the given content type.
        /// </summary>
        public ServerHttpRequest(HttpMethod method, string url, object content, string contentType, JsonSerializerSettings serializerSettings)
            : this(method, url)
        {
            Content = new StringContent(JsonConvert.SerializeObject(content, serializerSettings), Encoding.UTF8, contentType);
        }

        public HttpMethod Method { get; }

        public string Url { get; }

        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

        public HttpContent Content { get; private set; }

        /// <summary>
        /// Null sends the client's credentials.
        /// </summary>
        public IServerHttpCredentials Credentials { get; private set; }

        /// <summary>
        /// When true, a non-success status throws HttpStatusCodeException.
        /// </summary>
        public bool EnsureSuccessStatusCode { get; set; } = true;

        /// <summary>
        /// When false, a body that cannot be read goes into ResourceDeserializationException.
        /// </summary>
        public bool ThrowExceptionOnDeserializationError { get; private set; } = true;

        public ServerHttpRequest AddHeader(KeyValuePair<string, string> header)
        {
            Headers.Add(header.Key, header.Value);
            return this;
        }

        public ServerHttpRequest SetEnsureSuccessStatusCode(bool ensureSuccessStatusCode)
        {
            EnsureSuccessStatusCode = ensureSuccessStatusCode;
            return this;
        }

        public ServerHttpRequest SetCredentials(IServerHttpCredentials credentials)
        {
            Credentials = credentials;
            return this;
        }

        public ServerHttpRequest SetThrowExceptionOnDeserializationError(bool throwExceptionOnDeserializationError)
        {
            ThrowExceptionOnDeserializationError = throwExceptionOnDeserializationError;
            return this;
        }

        public ServerHttpRequest SetContent(HttpContent content)
        {
            Content = content;
            return this;
        }
    }
}
