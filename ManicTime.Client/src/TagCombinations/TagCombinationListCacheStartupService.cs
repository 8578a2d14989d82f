/*
 * Starts the cache refresh at startup without waiting for it, reporting Started right away, and
 * cancels it at shutdown through a token source owned by this service.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.TagCombinations
{
	public partial class TagCombinationListCacheStartupService : IStartupService
	{
		private readonly TagCombinationListCache _tagCombinationListCache;

		private Task _refreshTask;
		/// <summary>
		/// Separate from the startup token, so the refresh keeps running after StartAsync returns.
		/// </summary>
		private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

		public TagCombinationListCacheStartupService(TagCombinationListCache tagCombinationListCache)
		{
			_tagCombinationListCache = tagCombinationListCache;
		}

		public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
		{
			_refreshTask = StartRefreshingAsync(_cancellationTokenSource.Token);

			return Task.FromResult(StartupServiceStartResult.Started);
		}

		public Task StopAsync(CancellationToken cancellationToken)
		{
			_cancellationTokenSource.Cancel();

			// Waits for the refresh to end or for one minute, whichever comes first; cancelling
			// the caller's token ends the wait sooner. A failure of the refresh task is not
			// rethrown here.
			return Task.WhenAny
				(
					_refreshTask,
					Task.Delay(TimeSpan.FromMinutes(1), cancellationToken)
				);
		}
	}

	/// <summary>
	/// Fires when <see cref="TagCombinationListCache"/> cache is updated or first time requested.
	/// </summary>
	public class TagCombinationListCacheUpdated
	{
		public TagCombinationList TagCombinationList { get; }

		public TagCombinationListCacheUpdated(TagCombinationList tagCombinationList)
		{
			TagCombinationList = tagCombinationList;
		}
	}
}
