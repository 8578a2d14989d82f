// Stand-in for the macOS SDK (ObjCRuntime.Runtime).
using System;
using Foundation;

namespace ObjCRuntime
{
    public static class Runtime
    {
        /// <summary>
        /// Wraps a JSON handle from the C stand-in as an NSArray or NSDictionary; null for IntPtr.Zero.
        /// </summary>
        public static T GetNSObject<T>(IntPtr ptr) where T : NSObject
        {
            if (ptr == IntPtr.Zero)
            {
                return null;
            }
            if (typeof(T) == typeof(NSArray))
            {
                return (T)(NSObject)new NSArray(ptr);
            }
            return (T)(NSObject)new NSDictionary(ptr);
        }
    }
}
