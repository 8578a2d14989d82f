using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// An activity's start and end with their offsets; the local times are the clock times at
    /// those offsets.
    /// </summary>
    public class ActivityTimeInterval
    {
        public static string FieldName => "timeInterval";

        public DateTimeOffset Start { get; }

        public DateTimeOffset End { get; }

        public DateTime StartLocal => Start.DateTime;

        public DateTime EndLocal => End.DateTime;

        private ActivityTimeInterval(DateTimeOffset start, DateTimeOffset end)
        {
            Start = start;
            End = end;
        }

        /// <summary>
        /// Null when the end is before the start.
        /// </summary>
        public static ActivityTimeInterval CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
        {
            return end < start ? null : new ActivityTimeInterval(start, end);
        }

        /// <summary>
        /// Null when the field is absent or JSON null. The "o" format written by CreateFieldValue
        /// keeps each offset when parsed back.
        /// </summary>
        public static ActivityTimeInterval Get(EntityValues values)
        {
            var value = values.GetValueOrDefault<JObject>(FieldName);
            return value == null
                ? null
                : new ActivityTimeInterval(DateTimeOffset.Parse((string)value["start"], CultureInfo.InvariantCulture), DateTimeOffset.Parse((string)value["end"], CultureInfo.InvariantCulture));
        }

        public KeyValuePair<string, object> CreateFieldValue()
        {
            return new KeyValuePair<string, object>(FieldName, new JObject(
                new JProperty("start", Start.ToString("o")),
                new JProperty("end", End.ToString("o"))));
        }

        /// <summary>
        /// Half-open on local clock times: intervals that only touch, as 9-10 and 10-11, do not
        /// intersect.
        /// </summary>
        public bool LocalTimesIntersectWith(ActivityTimeInterval other)
        {
            return StartLocal < other.EndLocal && other.StartLocal < EndLocal;
        }
    }

    public static class ActivityTimeIntervalExtensions
    {
        public static ActivityTimeInterval GetActivityTimeInterval(this EntityValues values)
        {
            return ActivityTimeInterval.Get(values);
        }
    }
}
