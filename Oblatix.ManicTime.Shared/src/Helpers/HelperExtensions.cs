using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class HelperExtensions
    {
        /// <summary>
        /// Runs the action on every item at once.
        /// </summary>
        public static void Each<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }

        /// <summary>
        /// Adds each pair; a key already present throws, as Dictionary.Add does.
        /// </summary>
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
            {
                dictionary.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Default when the key is absent. Taken over the BCL's IReadOnlyDictionary version for
        /// Dictionary receivers, so files without System.Collections.Generic reach it too.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out var value) ? value : default;
        }

        public static bool ImplementsInterface<TInterface>(this Type type)
        {
            return type.GetInterfaces().Contains(typeof(TInterface));
        }

        /// <summary>
        /// Content equality; null equals only null.
        /// </summary>
        public static bool IsEqualTo(this byte[] a, byte[] b)
        {
            return a == null || b == null ? a == b : a.AsSpan().SequenceEqual(b);
        }

        /// <summary>
        /// "#RRGGBB"; alpha is dropped.
        /// </summary>
        public static string ToRgbString(this Color color)
        {
            return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        }
    }
}
