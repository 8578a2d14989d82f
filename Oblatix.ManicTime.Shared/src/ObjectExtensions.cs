using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Fire and forget: a fault is written to the application log and never rethrown.
        /// </summary>
        public static void Forget(this Task task)
        {
            // A Task<Task> from ContinueWith(async ...) faults only in its inner task.
            if (task is Task<Task> nested)
            {
                task = nested.Unwrap();
            }

            task.ContinueWith(t => ApplicationLog.WriteError(t.Exception), CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public static bool IsAnyOf<T>(this T value, params T[] values)
        {
            return values.Contains(value);
        }

        /// <summary>
        /// Ordinal, ignoring case; null equals only null.
        /// </summary>
        public static bool EqualsIgnoringCase(this string s, string other)
        {
            return string.Equals(s, other, StringComparison.OrdinalIgnoreCase);
        }

        public static int AsInt32(this object value)
        {
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Null and DBNull give null; other values are converted, not unboxed (SQLite gives longs).
        /// </summary>
        public static int? AsNullableInt32(this object value)
        {
            return value == null || value is DBNull ? (int?)null : Convert.ToInt32(value);
        }
    }
}
