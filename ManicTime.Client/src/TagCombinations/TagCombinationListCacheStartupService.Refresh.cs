using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.TagCombinations
{
    public partial class TagCombinationListCacheStartupService
    {
        /// <summary>
        /// Once a minute, refreshes the cache when it is older than ten minutes; runs until the
        /// token is cancelled. Errors are logged and the next minute tries again.
        /// </summary>
        private async Task StartRefreshingAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (true)
                {
                    try
                    {
                        await _tagCombinationListCache.RefreshCacheIfStaleAsync(TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception e) when (!(e is OperationCanceledException && cancellationToken.IsCancellationRequested))
                    {
                        ApplicationLog.WriteError(e);
                    }

                    await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
        }
    }
}
