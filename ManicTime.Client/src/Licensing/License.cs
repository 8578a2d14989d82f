using System;
using System.Reactive.Linq;

namespace ManicTime.Client.Licensing
{
    /// <summary>
    /// The free licence is the only one, and nothing replaces it, so server synchronization stays
    /// off.
    /// </summary>
    public class License
    {
        private License()
        {
        }

        public static License Current { get; } = new License();

        /// <summary>
        /// Licence changes for consumers: none, because Current never changes.
        /// </summary>
        public static IObservable<LicenseChanged> Changes { get; } = Observable.Never<LicenseChanged>();

        public bool SupportsAllFeatures()
        {
            return false;
        }
    }
}
