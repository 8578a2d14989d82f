using System;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentGetResource
    {
        public string DeviceDisplayName { get; set; }

        public DateTimeOffset UpdatedUtcTime { get; set; }

        public string TimeStamp { get; set; }

        public V3EnvironmentResource Environment { get; set; }

        /// <summary>
        /// Throws on a null t. TimeStamp holds the timestamp's ToString text, so its format follows
        /// that type.
        /// </summary>
        public static V3EnvironmentGetResource Create(TimelineEnvironment t)
        {
            return new V3EnvironmentGetResource
            {
                DeviceDisplayName = t.DeviceDisplayName,
                UpdatedUtcTime = t.UpdatedUtcTime,
                TimeStamp = t.Timestamp.ToString(),
                Environment = V3EnvironmentResource.Create(t.Environment),
            };
        }
    }
}
