// Stand-in for the macOS SDK (Foundation.NSString, NSNumber, NSUrl).
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Foundation
{
    /// <summary>
    /// Handle is a NUL-terminated UTF-8 copy of the text, so the C stand-in can read it.
    /// </summary>
    public class NSString : NSObject
    {
        private readonly string _value;

        public NSString(string str)
        {
            _value = str;
            Handle = Marshal.StringToCoTaskMemUTF8(str);
        }

        public override string ToString()
        {
            return _value;
        }

        protected override void Dispose(bool disposing)
        {
            Marshal.FreeCoTaskMem(Handle);
            Handle = IntPtr.Zero;
        }
    }

    public class NSNumber : NSObject
    {
        private readonly double _value;

        internal NSNumber(double value)
        {
            _value = value;
        }

        public int Int32Value
        {
            get { return (int)_value; }
        }

        public override string ToString()
        {
            return _value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class NSUrl : NSObject
    {
        internal NSUrl(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
