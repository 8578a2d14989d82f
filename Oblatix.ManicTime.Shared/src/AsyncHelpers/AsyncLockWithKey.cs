using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// One async mutex per key. With removeUnusedLocks a key's lock is dropped once no one holds
    /// or waits for it.
    /// </summary>
    public class AsyncLockWithKey
    {
        private readonly bool _removeUnusedLocks;
        /// <summary>
        /// Guarded by lock(_locks); an entry lives while its Users count is above zero.
        /// </summary>
        private readonly Dictionary<string, KeyLock> _locks = new Dictionary<string, KeyLock>();

        public AsyncLockWithKey(bool removeUnusedLocks)
        {
            _removeUnusedLocks = removeUnusedLocks;
        }

        /// <summary>
        /// A null key throws ArgumentNullException from the dictionary.
        /// </summary>
        public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken)
        {
            KeyLock keyLock;
            lock (_locks)
            {
                if (!_locks.TryGetValue(key, out keyLock))
                {
                    _locks.Add(key, keyLock = new KeyLock());
                }

                // Counted before the wait, so Leave cannot drop the entry while this caller waits
                // on it.
                keyLock.Users++;
            }

            try
            {
                await keyLock.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // The semaphore was not taken, so only the count is undone.
                Leave(key, keyLock);
                throw;
            }

            return new Releaser(() =>
            {
                keyLock.Semaphore.Release();
                Leave(key, keyLock);
            });
        }

        private void Leave(string key, KeyLock keyLock)
        {
            lock (_locks)
            {
                // With removeUnusedLocks false, every key ever used keeps its entry. After
                // removal, the next caller with that key gets a new KeyLock.
                if (--keyLock.Users == 0 && _removeUnusedLocks)
                {
                    _locks.Remove(key);
                }
            }
        }

        private class KeyLock
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);

            // Holders and waiters.
            public int Users;
        }
    }
}
