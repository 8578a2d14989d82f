// Stand-in for the macOS SDK (CoreFoundation.CFString).
using System;
using System.Runtime.InteropServices;
using StandIn;

namespace CoreFoundation
{
    /// <summary>
    /// Takes ownership of a UTF-8 string handle from the C stand-in and releases it on Dispose.
    /// </summary>
    public class CFString : IDisposable
    {
        private readonly string _value;
        private IntPtr _handle;

        public CFString(IntPtr handle)
        {
            _handle = handle;
            _value = Marshal.PtrToStringUTF8(handle);
        }

        public override string ToString()
        {
            return _value;
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                StandInState.CFRelease(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
