/*
 * Records when a timeline was last updated, in UTC, and from which environment.
 */
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3TimelineUpdateResource
    {
        public DateTimeOffset UpdatedUtcTime { get; set; }

        public V3SystemEnvironment Environment { get; set; }
    }
}
