/*
 * Talks to a server over a versioned JSON API. It checks which login scheme the server wants, logs
 * in with NTLM or with a username and password to get a token, and reads the home resource to find
 * its link URLs. With those links it lists, publishes, deletes and reads timelines, fetches and
 * posts timeline changes, and lists and creates environments. Timeline URLs are saved in the
 * shared UrlCache under server URL, timeline key and link relation. Saved URLs are tried first,
 * and if that call fails the timeline is looked up again. Every request is built by
 * CreateApiRequest, which adds the vendor Accept header, and is sent through the sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Servers;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Servers.Web;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using ManicTime.Client.ServerCommunication.Exceptions;
using ManicTime.Client.ServerCommunication.V2.Resources;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.ServerCommunication.V3
{
	/// <summary>
	/// Holds no per-call state; each public call rediscovers its URLs from the home resource or the
	/// cache, so one instance can serve many independent calls against a single server.
	/// </summary>
	public class ServerApiV3
	{
		/// <summary>
		/// Sends the requests, applying the credentials, status-code checks and deserialization
		/// settings carried by each request.
		/// </summary>
		private readonly ServerHttpClientSender _sender;
		/// <summary>
		/// Root URL of the API: the home resource is fetched from it, and it is the first part of
		/// every cache key, so timelines on different servers never share cached URLs.
		/// </summary>
		private readonly string _serverUrl;
		/// <summary>
		/// Maps (server URL, timeline key, link relation) to a URL; read and written by the
		/// timeline and change methods below.
		/// </summary>
		private readonly UrlCache _urlCache;

		/// <summary>
		/// The vendor media type serves both as the Accept value and as the Content-Type of request
		/// bodies.
		/// </summary>
		private static readonly string ApiContentType = "application/vnd.manictime.v3+json";
		private static readonly KeyValuePair<string, string> ApiAcceptHeader = new KeyValuePair<string, string>("Accept", ApiContentType);

		/// <summary>
		/// Only serverUrl is checked here; a null sender or cache would fail at its first use.
		/// </summary>
		public ServerApiV3(ServerHttpClientSender sender, string serverUrl, UrlCache urlCache)
		{
			if (serverUrl == null)
			{
				throw new ArgumentNullException(nameof(serverUrl));
			}

			this._sender = sender;
			this._serverUrl = serverUrl;
			this._urlCache = urlCache;
		}

		/// <summary>
		/// Sends an anonymous GET to the root and expects a 401 challenge. Any other status, 200
		/// included, throws; a 401 without a WWW-Authenticate header yields null.
		/// </summary>
		public async Task<string> GetAuthenticationTypeAsync(CancellationToken cancellationToken)
		{
			var request  = CreateApiRequest(HttpMethod.Get, _serverUrl)
				.SetCredentials(NoCredentials.Value)
				.SetEnsureSuccessStatusCode(false);
			var response = await _sender.SendAsync(request, cancellationToken).ConfigureAwait(false);
			if (response.StatusCode != HttpStatusCode.Unauthorized)
			{
				throw new HttpStatusCodeException(response.StatusCode);
			}

			return GetAuthenticationType(response.Headers);
		}

		/// <summary>
		/// A 200 means the credentials were accepted. A 401 is parsed for its challenge scheme,
		/// giving InvalidCredentials or UnsupportedAuthenticationMethod. Any other status throws.
		/// </summary>
		public async Task<HttpAuthenticationResult> AuthenticateNtlmAsync(ICredentials credentials, CancellationToken cancellationToken)
		{
			if (credentials == null)
			{
				throw new ArgumentNullException(nameof(credentials));
			}
			var request  = CreateApiRequest(HttpMethod.Get, _serverUrl)
				.SetCredentials(new NtlmCredentials(credentials))
				.SetEnsureSuccessStatusCode(false);
			var response = await _sender.SendAsync(request, cancellationToken).ConfigureAwait(false);
			if (!response.StatusCode.IsAnyOf(HttpStatusCode.OK, HttpStatusCode.Unauthorized))
			{
				throw new HttpStatusCodeException(response.StatusCode);
			}

			if (response.StatusCode == HttpStatusCode.OK)
			{
				return new HttpAuthenticationResult(HttpAuthenticationStatus.Success, HttpAuthenticationMethods.Ntlm);
			}
			var authenticationMethod = GetAuthenticationType(response.Headers);
			// A 401 whose challenge is still NTLM means these credentials were rejected.
			return new HttpAuthenticationResult(
				authenticationMethod == HttpAuthenticationMethods.Ntlm ? HttpAuthenticationStatus.InvalidCredentials : HttpAuthenticationStatus.UnsupportedAuthenticationMethod,
				authenticationMethod);
		}

		/// <summary>
		/// Runs the password grant in two steps: an anonymous GET of the home resource to confirm a
		/// Bearer challenge and find the token link, then a form POST of the credentials to that
		/// link.
		/// </summary>
		public async Task<OAuthHttpAuthenticationResult> AuthenticateOAuthAsync(string username, string password, CancellationToken cancellationToken)
		{
			if (username == null)
			{
				throw new ArgumentNullException(nameof(username));
			}
			if (password == null)
			{
				throw new ArgumentNullException(nameof(password));
			}

			// Call server home
			var homeRequest = CreateApiRequest(HttpMethod.Get, _serverUrl)
				.SetCredentials(NoCredentials.Value)
				.SetEnsureSuccessStatusCode(false)
				.SetThrowExceptionOnDeserializationError(false);
			// Deserialization errors are held back here so the challenge header can be checked
			// first; a body that fails to parse is only raised once the scheme is known to be
			// bearer.
			var homeResponse = await _sender.SendAsync<HomeResource>(homeRequest, cancellationToken).ConfigureAwait(false);
			// If did not receive unauthorized, fail
			if (homeResponse.StatusCode != HttpStatusCode.Unauthorized)
			{
				throw new HttpStatusCodeException(homeResponse.StatusCode);
			}

			var authenticationMethod = GetAuthenticationType(homeResponse.Headers);
			// If wrong authentication type, exit
			if (authenticationMethod != HttpAuthenticationMethods.Bearer)
			{
				return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, authenticationMethod);
			}
			if (homeResponse.ResourceDeserializationException != null)
			{
				throw new InvalidOperationException("Error deserializing http content", homeResponse.ResourceDeserializationException);
			}
			// Get token url from links
			var tokenUrl = homeResponse.Resource.Links.Url("manictime/token");
			if (tokenUrl == null)
			{
				throw new InvalidOperationException("Token url not found.");
			}

			// Both values are URL-encoded so that characters such as '&' or '=' in a password,
			// e.g. "a&b=c", stay inside their own field and do not split the form.
			var content = new StringContent($"grant_type=password&username={QueryStringHelper.UrlEncode(username)}&password={QueryStringHelper.UrlEncode(password)}",
											null, MediaTypes.FormUrlEncoded);
			var request = CreateApiRequest(HttpMethod.Post, tokenUrl)
				.SetCredentials(NoCredentials.Value)
				.SetEnsureSuccessStatusCode(false)
				.SetContent(content);
			var response = await _sender.SendAsync<V3RopcgResponseResource>(request,  cancellationToken).ConfigureAwait(false);
			if (!response.StatusCode.IsAnyOf(HttpStatusCode.OK, HttpStatusCode.BadRequest))
			{
				throw new HttpStatusCodeException(response.StatusCode);
			}

			if (response.StatusCode == HttpStatusCode.BadRequest)
			{
				// A null resource makes the whole test null, which is not false, so it falls
				// through to InvalidCredentials; only an explicit error other than invalid_grant
				// (case-insensitive) throws.
				if (response.Resource?.Error.EqualsIgnoringCase("invalid_grant") == false)
				{
					throw new InvalidOperationException($"Unknown error: {response.Resource?.Error}");
				}

				return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials, authenticationMethod);
			}

			// A 200 without a token counts as a protocol error, not as a failed login.
			if (response.Resource?.Token == null)
			{
				throw new InvalidOperationException("Token not received");
			}
			return new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.Success, authenticationMethod, response.Resource?.Token);
		}

		/// <summary>
		/// Uses the sender's default credentials and status handling, unlike the authentication
		/// probes above.
		/// </summary>
		public Task<ServerHttpResponse<HomeResource>> GetHomeAsync(CancellationToken cancellationToken)
		{
			var request = CreateApiRequest(HttpMethod.Get, _serverUrl);
			return _sender.SendAsync<HomeResource>(request, cancellationToken);
		}

		/// <summary>
		/// Each call fetches home again to find the timelines link, then filters through query
		/// parameters; ownedOnly is sent as "True" or "False".
		/// </summary>
		public async Task<ServerHttpResponse<TimelinesResource>> GetTimelinesAsync(string                timelineKey,
																				   bool                  ownedOnly,
																				   string                environmentId,
																				   string                schemaName,
																				   CancellationToken     cancellationToken)
		{
			var home = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
			var timelinesUrl = home.Resource.Links.Url("manictime/timelines");
			if (timelinesUrl == null)
			{
				throw new InvalidOperationException("Timelines link not present.");
			}
			var url = new UriBuilder(timelinesUrl)
					.WithQueryParameter("timelineKey", timelineKey)
					.WithQueryParameter("ownedOnly", ownedOnly.ToString())
					.WithQueryParameter("environmentId", environmentId)
					.WithQueryParameter("schemaName", schemaName)
					.ToString();

			var request = CreateApiRequest(HttpMethod.Get, url);
			return await _sender.SendAsync<TimelinesResource>(request, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Tries the cached self URL first. On a miss it lists the timelines filtered by key and
		/// takes the single match; SingleOrDefault throws if the server returns more than one
		/// timeline with that key.
		/// </summary>
		public async Task<ServerHttpResponse<TimelineResource>> GetTimelineAsync(string            timelineKey,
																				 CancellationToken cancellationToken)
		{
			// Can we get it from cache?
			var fromCache = await TryGetTimelineFromCachedUrlAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (fromCache != null)
			{
				return fromCache;
			}
			var timelines = await GetTimelinesAsync(timelineKey, false, null, null, cancellationToken).ConfigureAwait(false);
			var timeline = timelines.Resource.Timelines.SingleOrDefault(t => t.TimelineKey == timelineKey);
			if (timeline != null)
			{
				// Saving the self link lets later calls for this key skip the home and listing
				// round trips.
				_urlCache.AddTimelineUrl(_serverUrl, timelineKey, "self", timeline.Links.Url("self"));
			}
			// Keeps the list response's status and headers but swaps in the matched timeline,
			// which is null when none matched.
			return timelines.WithResource(timeline);
		}

		/// <summary>
		/// Resolves the timeline's self link, through the cache or a listing, and deletes that URL;
		/// an unknown key throws before any DELETE is sent.
		/// </summary>
		public async Task<ServerHttpResponse> DeleteTimelineAsync(string timelineKey, CancellationToken cancellationToken)
		{
			var response = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (response?.Resource == null)
			{
				throw new InvalidOperationException($"Timeline {timelineKey} not found on server '{_serverUrl}'.");
			}
			var request = CreateApiRequest(HttpMethod.Delete, response.Resource.Links.Url("self"));
			return await _sender.SendAsync(request, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// A null timelineKey asks the server to create a tag timeline; a non-null key publishes
		/// with that key through the timelines link.
		/// </summary>
		public async Task<ServerHttpResponse<TimelineResource>> PublishTimeline(string                       timelineKey,
																				string                       name,
																				V3TimelineSchemaResource     schema,
																				V3TimelinePropertyResource[] properties,
																				bool                         republish,
																				CancellationToken            cancellationToken)
		{
			var home = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
			var timelinesUrl = home.Resource.Links.Url("manictime/timelines");
			if (timelinesUrl == null)
			{
				throw new InvalidOperationException("Cannot publish timelines to selected server.");
			}
			if (timelineKey == null && schema.Name != ChangeLogSchemas.Tag.Type.Name)
			{
				throw new InvalidOperationException("Only server tag timelines are supported.");
			}
			// Servers with CreateServerTagTimeline skip this block and get the normal POST with a
			// null key. Servers with only ServerTagTimeline use the web endpoint below. Servers
			// with neither throw, naming the minimum version needed.
			if (timelineKey == null && !ServerFeatures.SupportsFeature(ServerFeatures.CreateServerTagTimeline, home.ServerVersion))
			{
				// Does not support creating server timeline from remote device
				if (!ServerFeatures.SupportsFeature(ServerFeatures.ServerTagTimeline, home.ServerVersion))
				{
					throw new ServerVersionNotSupportedException("Server does not support creating server timelines from remote device.",
																 ServerFeatures.GetMinServerVersionForFeature(ServerFeatures.CreateServerTagTimeline));
				}
				var url = new Uri(new Uri(_serverUrl + "/"), new Uri("./personal/dayview/createservertagtimeline/", UriKind.Relative)).AbsoluteUri;
				var response = await _sender.SendAsync<dynamic>(CreateApiRequest(HttpMethod.Post, url), cancellationToken).ConfigureAwait(false);
				// The response is read as dynamic JSON for its timelineKey. The created timeline
				// is then fetched in full, which also caches its self link.
				var createdTimelineKey = response.Resource["timelineKey"].ToString();
				return await GetTimelineAsync(createdTimelineKey, cancellationToken).ConfigureAwait(false);
			}

			var resource = new TimelineResource
			{
				TimelineKey    = timelineKey,
				Name           = name,
				Schema         = schema,
				UpdateProtocol = "Changes",
				Properties     = properties,
				Republish      = republish
			};
			var request = CreateApiRequest(HttpMethod.Post, timelinesUrl, resource);
			return await _sender.SendAsync<TimelineResource>(request, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// A cached getchanges URL is tried first; any failure there is logged and swallowed, and
		/// the URL is resolved again from the timeline's links.
		/// </summary>
		public async Task<ServerHttpResponse<TimelineResource>> GetChangesAsync(string            timelineKey,
																				string            afterChangeId,
																				int?              maxChangeCount,
																				CancellationToken cancellationToken)
		{
			// Try to get from cache
			var cachedUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/getchanges");
			if (cachedUrl != null)
			{
				try
				{
					return await GetChangesFromUrlAsync(cachedUrl, afterChangeId, maxChangeCount, cancellationToken).ConfigureAwait(false);
				}
				catch (Exception exc)
				{
					ApplicationLog.WriteError(exc);
				}
			}

			// GetTimelineAsync may itself be served from the cached self URL, so this fallback can
			// cost one request or three.
			var response = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			if (response.Resource == null)
			{
				throw new InvalidOperationException("Timeline not found: " + timelineKey);
			}
			var changesUrl = response.Resource.Links.Url("manictime/getchanges");
			if (changesUrl == null)
			{
				throw new InvalidOperationException($"Timeline '{timelineKey}' does not contain get changes link.");
			}
			return await GetChangesFromUrlAsync(changesUrl, afterChangeId, maxChangeCount, cancellationToken)
				.ConfigureAwait(false);
		}

		/// <summary>
		/// Mirrors GetChangesAsync for posting: a cached addchanges URL is tried first, and a
		/// failure is logged before the URL is resolved again.
		/// </summary>
		public async Task<ServerHttpResponse<TimelineResource>> SendChangesAsync(string                      timelineKey,
																				 V3ChangesPostRequestResource changes,
																				 CancellationToken           cancellationToken)
		{
			// Try to send from cache
			var cachedUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges");
			if (cachedUrl != null)
			{
				try
				{
					return await _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Post, cachedUrl, changes), cancellationToken).ConfigureAwait(false);
				}
				catch (Exception exc)
				{
					// exception occurred when sending, expired url?
					ApplicationLog.WriteError(exc);
				}
			}

			var response = await GetTimelineAsync(timelineKey, cancellationToken);
			if (response.Resource == null)
			{
				throw new InvalidOperationException("Timeline not found: " + timelineKey);
			}
			var changesUrl = response.Resource.Links.Url("manictime/addchanges");
			if (changesUrl == null)
			{
				throw new InvalidOperationException($"Timeline '{timelineKey}' does not contain add changes link.");
			}
			// Caching the freshly resolved link lets the next send post directly without looking
			// the timeline up.
			_urlCache.AddTimelineUrl(_serverUrl, timelineKey, "manictime/addchanges", changesUrl);
			return await _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Post, changesUrl, changes), cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Returns null rather than throwing when the server offers no environments link, so
		/// callers must treat null as "not supported".
		/// </summary>
		public async Task<ServerHttpResponse<V3EnvironmentsResource>> GetEnvironmentsAsync(bool ownedOnly, CancellationToken cancellationToken)
		{
			var home = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
			var environmentsUrl = home.Resource.Links.Url("manictime/environments");
			if (environmentsUrl == null)
			{
				return null;
			}
			var url = new UriBuilder(environmentsUrl)
				.WithQueryParameter("ownedOnly", ownedOnly.ToString())
				.ToString();
			return await _sender.SendAsync<V3EnvironmentsResource>(CreateApiRequest(HttpMethod.Get, url), cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Unlike GetEnvironmentsAsync, a missing environments link throws here, because a post
		/// cannot go anywhere.
		/// </summary>
		public async Task<ServerHttpResponse<V3EnvironmentPostResource>> PostEnvironmentAsync(V3EnvironmentPostResource postResource, CancellationToken cancellationToken)
		{
			var home = await GetHomeAsync(cancellationToken).ConfigureAwait(false);
			var environmentsUrl = home.Resource.Links.Url("manictime/environments");
			if (environmentsUrl == null)
			{
				throw new InvalidOperationException("Environments link not present.");
			}
			return await _sender.SendAsync<V3EnvironmentPostResource>(CreateApiRequest(HttpMethod.Post, environmentsUrl, postResource), cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Adds the paging parameters to the link; e.g. afterChangeId "42" with maxChangeCount 100
		/// asks for up to 100 changes after change 42.
		/// </summary>
		private Task<ServerHttpResponse<TimelineResource>> GetChangesFromUrlAsync(string changesUrl, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
		{
			var url = new UriBuilder(changesUrl)
				.WithQueryParameter("afterChangeId", afterChangeId)
				.WithQueryParameter("maxChangeCount", maxChangeCount?.ToString())
				.ToString();
			return _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Get, url), cancellationToken);
		}

		/// <summary>
		/// Returns null both on a cache miss and when the cached request fails. On failure the
		/// stale self entry is removed, so the next lookup goes through the listing and stores a
		/// fresh URL.
		/// </summary>
		private async Task<ServerHttpResponse<TimelineResource>> TryGetTimelineFromCachedUrlAsync(string timelineKey, CancellationToken cancellationToken)
		{
			var cachedUrl = _urlCache.GetTimelineUrl(_serverUrl, timelineKey, "self");
			if (cachedUrl != null)
			{
				try
				{
					return await _sender.SendAsync<TimelineResource>(CreateApiRequest(HttpMethod.Get, cachedUrl), cancellationToken).ConfigureAwait(false);
				}
				catch (Exception exc)
				{
					ApplicationLog.WriteError(exc);
					_urlCache.RemoveTimelineUrl(_serverUrl, timelineKey, "self");
				}
			}
			return null;
		}


		/// <summary>
		/// Only the first WWW-Authenticate value is examined; a response without the header yields
		/// null.
		/// </summary>
		private static string GetAuthenticationType(HttpHeaders headers)
		{
			if (!headers.TryGetValues("WWW-Authenticate", out IEnumerable<string> wwwAuthenticateHeader))
			{
				return null;
			}
			return GetAuthenticationType(wwwAuthenticateHeader.FirstOrDefault());
		}

		/// <summary>
		/// The scheme is the text before the first space or comma, trimmed and lowercased: "Bearer
		/// realm=\"api\"" gives "bearer", "Negotiate, NTLM" gives "negotiate", and a bare "NTLM"
		/// gives "ntlm".
		/// </summary>
		private static string GetAuthenticationType(string wwwAuthenticateHeaderValue)
		{
			var separatorIndex = wwwAuthenticateHeaderValue.IndexOfAny(new[] { ' ', ',' });
			if (separatorIndex != -1)
			{
				return wwwAuthenticateHeaderValue.Substring(0, separatorIndex).Trim().ToLowerInvariant();
			}
			return wwwAuthenticateHeaderValue.Trim().ToLowerInvariant();
		}

		/// <summary>
		/// For requests without a body; only the vendor Accept header is added.
		/// </summary>
		private ServerHttpRequest CreateApiRequest(HttpMethod method, string url)
		{
			return new ServerHttpRequest(method, url)
				.AddHeader(ApiAcceptHeader);
		}

		/// <summary>
		/// The body is serialized with the shared serializer settings and labelled with the vendor
		/// media type, matching the Accept header.
		/// </summary>
		private ServerHttpRequest CreateApiRequest(HttpMethod method, string url, object content)
		{
			return new ServerHttpRequest(method, url, content, ApiContentType, ServerHttpSettings.SerializerSettings)
				.AddHeader(ApiAcceptHeader);
		}
	}
}
