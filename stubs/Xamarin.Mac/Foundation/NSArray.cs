// Stand-in for the macOS SDK (Foundation.NSArray, NSDictionary) over the C stand-in's JSON handles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Foundation
{
    /// <summary>
    /// Reads a JSON array of dictionaries. ValueAt hands out UTF-8 copies of the elements' JSON,
    /// alive until the array is disposed.
    /// </summary>
    public class NSArray : NSObject
    {
        private IntPtr[] _values;

        internal NSArray(IntPtr handle)
        {
            Handle = handle;
            _values = JsonNode.Parse(Marshal.PtrToStringUTF8(handle)).AsArray()
                .Select(value => Marshal.StringToCoTaskMemUTF8(value.ToJsonString()))
                .ToArray();
        }

        public nuint Count
        {
            get { return (nuint)_values.Length; }
        }

        public IntPtr ValueAt(nuint index)
        {
            return _values[index];
        }

        protected override void Dispose(bool disposing)
        {
            foreach (var value in _values)
            {
                Marshal.FreeCoTaskMem(value);
            }
            _values = new IntPtr[0];
        }
    }

    public class NSDictionary : NSObject, IEnumerable<KeyValuePair<NSObject, NSObject>>
    {
        private readonly JsonObject _values;

        internal NSDictionary(IntPtr handle)
        {
            Handle = handle;
            _values = JsonNode.Parse(Marshal.PtrToStringUTF8(handle)).AsObject();
        }

        /// <summary>
        /// An NSNumber or NSString, or null when the key is absent.
        /// </summary>
        public NSObject this[string key]
        {
            get { return Wrap(_values[key]); }
        }

        public IEnumerator<KeyValuePair<NSObject, NSObject>> GetEnumerator()
        {
            return _values
                .Select(pair => new KeyValuePair<NSObject, NSObject>(new NSString(pair.Key), Wrap(pair.Value)))
                .GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private static NSObject Wrap(JsonNode value)
        {
            if (value == null)
            {
                return null;
            }
            if (value.GetValueKind() == JsonValueKind.Number)
            {
                return new NSNumber(value.GetValue<double>());
            }
            return new NSString(value.GetValue<string>());
        }
    }
}
