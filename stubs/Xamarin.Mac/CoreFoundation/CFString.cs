// Stand-in for the macOS SDK (CoreFoundation.CFString).
using System;
using System.Runtime.InteropServices;

namespace CoreFoundation
{
    /// <summary>
    /// Reads a UTF-8 string handle from the C stand-in. As in the SDK, the wrapper does not take
    /// over the caller's reference, so the caller still releases the handle.
    /// </summary>
    public class CFString : IDisposable
    {
        private readonly string _value;

        public CFString(IntPtr handle)
        {
            _value = Marshal.PtrToStringUTF8(handle);
        }

        public override string ToString()
        {
            return _value;
        }

        /// <summary>
        /// The value was copied at construction, so there is no reference of its own to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
