/*
 * Fetches the tag combination list from the configured server, using the settings snapshot for the
 * URL, credentials and headers of a client that is created for this one request and then disposed.
 * The stored cache timestamp is sent as the ETag, normalized to a double-quoted form. The caller
 * compares the result against NoChanges and null to decide whether to keep, replace or delete its
 * stored copy.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Synchronization;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListService
	{
		private readonly GlobalAppSettings _globalAppSettings;
		private readonly ServerHttpClientFactory _serverHttpClientFactory;

		public ServerTagCombinationListService(GlobalAppSettings globalAppSettings, ServerHttpClientFactory serverHttpClientFactory)
		{
			_globalAppSettings = globalAppSettings;
			_serverHttpClientFactory = serverHttpClientFactory;
		}

		/// <summary>
		/// Returns null when no server is set up, NoChanges when sync is paused or the response has
		/// no resource, and otherwise the list with its new ETag.
		/// </summary>
		public async Task<ServerTagCombinationList> GetTagCombinationListFromServerAsync(string etag, CancellationToken cancellationToken)
		{
			// Checked before any settings or network work, so an already cancelled caller gets
			// OperationCanceledException at once.
			cancellationToken.ThrowIfCancellationRequested();

			using (Profiler.NewTask("TagCombinationListService.GetTagCombinationListFromServer"))
			{
				var server = _globalAppSettings.GetSnapshot().GetServer();
				// Returning null rather than NoChanges matters: the synchronization service
				// deletes a stored list when it gets null.
				if (server?.Url == null)
				{
					return null;
				}

				// A paused server keeps the stored list.
				if (server.IsSyncPaused)
				{
					return ServerTagCombinationList.NoChanges;
				}

				using (var httpClient = _serverHttpClientFactory.CreateHttpClient(server.Url, server.Credentials, server.DefaultRequestHeaders))
				{
					var response = await httpClient.GetTagCombinationListAsync(EnsureCacheTimestampDoubleQuoted(etag), cancellationToken).ConfigureAwait(false);

					// The ETag in the response becomes the stored list's new cache timestamp for
					// the next request.
					return response?.Resource == null ? ServerTagCombinationList.NoChanges : new ServerTagCombinationList(response.ETag, response.Resource.TagCombinations);
				}
			}
		}

		/// <summary>
		/// Null or blank input gives null, so the first request carries no ETag; abc becomes "abc",
		/// while "abc" is returned unchanged.
		/// </summary>
		private string EnsureCacheTimestampDoubleQuoted(string cacheTimestamp)
		{
			if (string.IsNullOrWhiteSpace(cacheTimestamp))
			{
				return null;
			}

			// The length check makes a lone double-quote character count as unquoted, so it is
			// wrapped into three quote characters.
			if (cacheTimestamp.Length >= 2 && cacheTimestamp.StartsWith("\"") && cacheTimestamp.EndsWith("\""))
			{
				return cacheTimestamp;
			}

			return $"\"{cacheTimestamp}\"";

		}
	}
}
