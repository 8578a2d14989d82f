using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ManicTime.Client.Licensing
{
    /// <summary>
    /// The free licence is the only one, and nothing replaces it, so server synchronization stays
    /// off.
    /// </summary>
    public class License
    {
        private static readonly Subject<LicenseChanged> ChangesSubject = new Subject<LicenseChanged>();

        private License()
        {
        }

        public static License Current { get; } = new License();

        /// <summary>
        /// Licence changes for consumers. Nothing pushes to it, because Current never changes.
        /// </summary>
        public static IObservable<LicenseChanged> Changes { get; } = ChangesSubject.AsObservable();

        public bool SupportsAllFeatures()
        {
            return false;
        }
    }
}
