using System;

namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// Replaceable time source.
    /// </summary>
    public static class Clock
    {
        /// <summary>
        /// Swapping these changes time for every reader, including DbConnectionPool's idle ages.
        /// </summary>
        public static Func<DateTime> DateTimeNow = () => DateTime.Now;

        public static Func<DateTime> DateTimeUtcNow = () => DateTime.UtcNow;
    }
}
