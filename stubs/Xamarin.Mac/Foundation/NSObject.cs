// Stand-in for the macOS SDK (Foundation.NSObject, NSAutoreleasePool).
using System;

namespace Foundation
{
    public class NSObject : IDisposable
    {
        internal NSObject()
        {
        }

        ~NSObject()
        {
            Dispose(false);
        }

        public IntPtr Handle { get; protected set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose releases nothing in this stub, unlike Xamarin.Mac, which releases the native
        /// object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public class NSAutoreleasePool : NSObject
    {
        public NSAutoreleasePool()
        {
        }
    }
}
