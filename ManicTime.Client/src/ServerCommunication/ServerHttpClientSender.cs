using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.Exceptions;
using ManicTime.Client.Storage.SslCertificates;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// Sends server requests over one HttpClient, with the ServerHttpHeaders, the default request
    /// headers and the credentials. A certificate that fails validation is accepted only when the
    /// SSL exception database holds its thumbprint.
    /// </summary>
    public class ServerHttpClientSender : IDisposable
    {
        private readonly IServerHttpCredentials _credentials;
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;
        private readonly ServerHttpHeaders _headers;
        private readonly ISslCertificateExceptionDatabase _sslCertificateExceptionDatabase;
        private readonly HttpClient _httpClient;

        public ServerHttpClientSender(
            IServerHttpCredentials credentials,
            KeyValuePair<string, string>[] defaultRequestHeaders,
            ServerHttpHeaders headers,
            ISslCertificateExceptionDatabase sslCertificateExceptionDatabase)
        {
            _credentials = credentials;
            // A null list becomes empty, so the header concatenation in SendRequestAsync never
            // meets null.
            _defaultRequestHeaders = defaultRequestHeaders ?? new KeyValuePair<string, string>[0];
            _headers = headers;
            _sslCertificateExceptionDatabase = sslCertificateExceptionDatabase;
            // The shared client holds the NTLM credentials of the instance credentials, or none
            // when those are not NtlmCredentials.
            _httpClient = CreateHttpClient(GetNtlmCredentials(credentials));
        }

        /// <summary>
        /// Only a JsonException can be kept in the response, and only when the request allows it;
        /// any other exception propagates.
        /// </summary>
        public async Task<ServerHttpResponse<T>> SendAsync<T>(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            using (var response = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                var resource = default(T);
                Exception deserializationException = null;
                try
                {
                    // With T = dynamic an object body becomes a JObject.
                    resource = JsonConvert.DeserializeObject<T>(body, ServerHttpSettings.SerializerSettings);
                }
                catch (JsonException e) when (!request.ThrowExceptionOnDeserializationError)
                {
                    // Kept instead of thrown; the resource stays default(T), null for reference
                    // types.
                    deserializationException = e;
                }

                return new ServerHttpResponse<T>(resource, response.StatusCode, response.Headers, deserializationException);
            }
        }

        public async Task<ServerHttpResponse> SendAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            using (var response = await SendRequestAsync(request, cancellationToken).ConfigureAwait(false))
            {
                return new ServerHttpResponse(response.StatusCode, response.Headers);
            }
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        private async Task<HttpResponseMessage> SendRequestAsync(ServerHttpRequest request, CancellationToken cancellationToken)
        {
            // Credentials on the request take precedence over the instance's for authorization and
            // for the choice of client.
            var credentials = request.Credentials ?? _credentials;
            // ICredentials are compared by reference, so equal but distinct credential objects
            // still get a client of their own. Two null values share the client.
            var ntlmCredentials = GetNtlmCredentials(credentials);
            // NTLM credentials live in the handler, so a request with other ones needs a client of
            // its own.
            var ownHttpClient = ntlmCredentials == GetNtlmCredentials(_credentials) ? null : CreateHttpClient(ntlmCredentials);
            try
            {
                // Disposing the message also disposes request.Content, so a content object serves
                // one send.
                using (var message = new HttpRequestMessage(request.Method, request.Url) { Content = request.Content })
                {
                    // Sources are added in this order. TryAddWithoutValidation appends, so a name
                    // given by more than one source is sent with all of its values.
                    var headers = (await _headers.GetHeadersAsync(cancellationToken).ConfigureAwait(false))
                        .Concat(_defaultRequestHeaders)
                        .Concat(request.Headers);
                    foreach (var header in headers)
                    {
                        // A header the request headers refuse, such as a content header, is
                        // skipped without error.
                        message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }

                    // Set after the header lists, so it replaces any Authorization value they
                    // carried.
                    if (credentials is BearerCredentials bearerCredentials)
                    {
                        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerCredentials.Token);
                    }

                    // The body is read into memory before SendAsync returns, so the client may be
                    // disposed before the body is parsed.
                    var response = await (ownHttpClient ?? _httpClient).SendAsync(message, cancellationToken).ConfigureAwait(false);
                    // Without EnsureSuccessStatusCode, failure statuses are returned to the caller
                    // like any other response.
                    if (request.EnsureSuccessStatusCode && !response.IsSuccessStatusCode)
                    {
                        // The caller never receives this response, so it is disposed here.
                        response.Dispose();
                        throw new HttpStatusCodeException(response.StatusCode);
                    }

                    return response;
                }
            }
            finally
            {
                // Runs on success, failure and cancellation. The returned response stays usable
                // because its body is already buffered.
                ownHttpClient?.Dispose();
            }
        }

        /// <summary>
        /// The certificate lookup blocks on the database and ignores cancellation. A null
        /// certificate with policy errors is rejected.
        /// </summary>
        private HttpClient CreateHttpClient(ICredentials ntlmCredentials)
        {
            return new HttpClient(new HttpClientHandler
            {
                Credentials = ntlmCredentials,
                ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None
                    || certificate != null
                    && _sslCertificateExceptionDatabase.GetAsync(certificate.GetCertHashString(), CancellationToken.None).GetAwaiter().GetResult() != null
            });
        }

        private static ICredentials GetNtlmCredentials(IServerHttpCredentials credentials)
        {
            // Only NtlmCredentials give the handler credentials. Bearer and other kinds yield null
            // and travel in headers instead.
            return (credentials as NtlmCredentials)?.Credentials;
        }
    }
}
