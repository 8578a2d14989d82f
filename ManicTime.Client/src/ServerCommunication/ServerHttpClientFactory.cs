using System.Collections.Generic;
using ManicTime.Client.Storage.SslCertificates;
using Oblatix.ManicTime.Client.Servers;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpClientFactory
    {
        private readonly ServerHttpHeaders _headers;
        private readonly ISslCertificateExceptionDatabase _sslCertificateExceptionDatabase;
        // Shared by all clients, so the timeline links one call finds serve the next.
        private readonly UrlCache _urlCache = new UrlCache();

        public ServerHttpClientFactory(ServerHttpHeaders headers, ISslCertificateExceptionDatabase sslCertificateExceptionDatabase)
        {
            _headers = headers;
            _sslCertificateExceptionDatabase = sslCertificateExceptionDatabase;
        }

        /// <summary>
        /// A new client on each call; the caller disposes it.
        /// </summary>
        public ServerHttpClient CreateHttpClient(string url, IServerHttpCredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            var sender = new ServerHttpClientSender(credentials, defaultRequestHeaders, _headers, _sslCertificateExceptionDatabase);
            return new ServerHttpClient(sender, url, _urlCache);
        }
    }
}
