using System;
using System.Threading;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// Runs its release action on the first Dispose only.
    /// </summary>
    internal sealed class Releaser : IDisposable
    {
        private Action _release;

        public Releaser(Action release)
        {
            _release = release;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}
