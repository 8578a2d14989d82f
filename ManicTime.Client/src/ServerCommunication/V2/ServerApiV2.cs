/*
 * Client for version 2 of the server's HTTP API, built on a shared sender and a base URL. Each
 * public call first fetches the home resource at the base URL and looks up the endpoint it needs
 * among the home links by relation name, so no endpoint URL other than the base is stored. If the
 * relation is missing, the call returns null instead of sending anything. All requests carry the
 * vendor media type in their Accept header, and requests with a body also use it as the content
 * type.
 */
using ManicTime.Client.ServerCommunication.V2.Resources;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.ServerCommunication.V2
{
    public class ServerApiV2
    {
        /// <summary>
        /// Vendor media type that selects the v2 representation, used both for Accept and for
        /// request bodies.
        /// </summary>
        private static readonly string ApiContentType = "application/vnd.manictime.v2+json";

        private static readonly KeyValuePair<string, string> ApiAcceptHeader = new KeyValuePair<string, string>("Accept", ApiContentType);

        private readonly ServerHttpClientSender _sender;

        private readonly string _serverUrl;

        /// <summary>
        /// Only serverUrl is checked for null here; sender is stored as given.
        /// </summary>
        public ServerApiV2(ServerHttpClientSender sender, string serverUrl)
        {
            if (serverUrl == null)
            {
                throw new ArgumentNullException(nameof(serverUrl));
            }

            _sender = sender;
            _serverUrl = serverUrl;
        }

        /// <summary>
        /// Sends a GET to the base URL; the other calls use it to discover their endpoint links.
        /// </summary>
        public Task<ServerHttpResponse<V2HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
        {
            return _sender.SendAsync<V2HomeResource>(CreateApiRequest(HttpMethod.Get, _serverUrl), cancellationToken);
        }

        /// <summary>
        /// Fetches the tag combination list, returning the server's response unchanged on 304 so
        /// the caller can keep its cached copy for that etag.
        /// </summary>
        public async Task<ServerHttpResponse<TagCombinationListResource>> GetTagCombinationListAsync(string etag, CancellationToken cancellationToken)
        {
            var home = await GetHomeAsync(cancellationToken);
            var url = home.Resource.Links.Url("manictime/tagcombinationlist");
            if (url == null)
            {
                return null;
            }

            var request = CreateApiRequest(HttpMethod.Get, url);
            // The etag is sent only when non-empty, so a first fetch with null or "" always asks
            // for the full list.
            if (!string.IsNullOrEmpty(etag))
            {
                request.Headers.Add("If-None-Match", etag);
            }

            // Automatic status checking is turned off so that 304 Not Modified reaches the check
            // below instead of failing.
            request.EnsureSuccessStatusCode = false;
            var response = await _sender.SendAsync<TagCombinationListResource>(request, cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotModified)
            {
                return response;
            }

            // Wraps the status code in a throwaway HttpResponseMessage only to reuse
            // EnsureSuccessStatusCode, which throws HttpRequestException for any status outside
            // 200–299.
            new HttpResponseMessage(response.StatusCode).EnsureSuccessStatusCode();
            return response;
        }

        /// <summary>
        /// Posts the given tag combinations to the same endpoint that GetTagCombinationListAsync
        /// reads, and returns the server's reply deserialized as a list.
        /// </summary>
        public async Task<ServerHttpResponse<TagCombinationListResource>> PublishTagCombinationListAsync(string[] tagCombinations, CancellationToken cancellationToken)
        {
            var home = await GetHomeAsync(cancellationToken);
            var url = home.Resource.Links.Url("manictime/tagcombinationlist");
            if (url == null)
            {
                return null;
            }

            var request = new TagCombinationListResource
            {
                TagCombinations = tagCombinations
            };

            return await _sender.SendAsync<TagCombinationListResource>(
                CreateApiRequest(HttpMethod.Post, url, request),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the client state with PUT to the endpoint linked as "manictime/clientState" and
        /// returns the response without a typed body.
        /// </summary>
        public async Task<ServerHttpResponse> PublishClientStateAsync(ClientStateResource clientState, CancellationToken cancellationToken)
        {
            var home = await GetHomeAsync(cancellationToken);
            var url = home.Resource.Links.Url("manictime/clientState");
            if (url == null)
            {
                return null;
            }

            return await _sender.SendAsync(
                CreateApiRequest(HttpMethod.Put, url, clientState),
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a bodiless request that asks for the v2 media type.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url)
        {
            return new ServerHttpRequest(method, url).AddHeader(ApiAcceptHeader);
        }

        /// <summary>
        /// Builds a request whose content is serialized with the shared serializer settings and
        /// labelled with the v2 media type.
        /// </summary>
        private ServerHttpRequest CreateApiRequest(HttpMethod method, string url, object content)
        {
            return new ServerHttpRequest(method, url, content, ApiContentType, ServerHttpSettings.SerializerSettings)
                .AddHeader(ApiAcceptHeader);
        }
    }
}
