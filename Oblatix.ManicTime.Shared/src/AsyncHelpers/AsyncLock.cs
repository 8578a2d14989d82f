/*
 * Only one caller at a time holds the lock, which stays held across awaits, because it rests on a
 * one-slot semaphore. The two shorter overloads call the full LockAsync, one with an infinite
 * timeout and the other with no cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// Async mutex; the returned IDisposable releases it.
    /// </summary>
    public class AsyncLock
    {
        /// <summary>
        /// Starts with one free slot and allows at most one, so a second caller waits until the
        /// first releases.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            return LockAsync(Timeout.InfiniteTimeSpan, cancellationToken);
        }

        public Task<IDisposable> LockAsync(TimeSpan timeout)
        {
            return LockAsync(timeout, CancellationToken.None);
        }

        /// <summary>
        /// Throws TimeoutException when the lock is not taken within timeout.
        /// </summary>
        public async Task<IDisposable> LockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // WaitAsync returns false on timeout, while cancellation throws
            // OperationCanceledException instead.
            if (!await _semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"Lock not acquired within {timeout}.");
            }

            return new Releaser(() => _semaphore.Release());
        }
    }
}
