/*
 * Builds the get-shape of a timeline environment for the V3 server resources. Create copies the
 * display name and update time, turns the timestamp into text, and passes the nested system
 * environment to V3EnvironmentResource.Create.
 */
using System;
using Shared.Storage.Timelines.Diagnostics;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3EnvironmentGetResource
    {
        public string DeviceDisplayName { get; set; }

        /// <summary>
        /// Copied unchanged from the source; no conversion to UTC happens here.
        /// </summary>
        public DateTimeOffset UpdatedUtcTime { get; set; }

        public string TimeStamp { get; set; }

        /// <summary>
        /// Built by the second factory, so a source with no Environment makes Create throw.
        /// </summary>
        public V3EnvironmentResource Environment { get; set; }

        /// <summary>
        /// Throws on a null timelineEnvironment. TimeStamp holds the timestamp's ToString text, so its
        /// format follows that type.
        /// </summary>
        public static V3EnvironmentGetResource Create(TimelineEnvironment timelineEnvironment)
        {
            return new V3EnvironmentGetResource
            {
                DeviceDisplayName = timelineEnvironment.DeviceDisplayName,
                UpdatedUtcTime = timelineEnvironment.UpdatedUtcTime,
                TimeStamp = timelineEnvironment.Timestamp.ToString(),
                Environment = V3EnvironmentResource.Create(timelineEnvironment.Environment),
            };
        }
    }
}
