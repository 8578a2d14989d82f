/*
 * Server-side description of one timeline: its keys, name, owner, schema, home environment and
 * device, the last update, change-id markers, update protocol and state, and a timestamp. It can
 * also carry a batch of changes, links to related endpoints and free-form name/value properties.
 */
using System;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class TimelineResource
    {
        public string TimelineKey { get; set; }

        public string PublishKey { get; set; }

        public string Name { get; set; }

        public V3UserResource Owner { get; set; }

        public V3TimelineSchemaResource Schema { get; set; }

        public V3SystemEnvironment HomeEnvironment { get; set; }

        public string DeviceDisplayName { get; set; }

        public V3TimelineUpdateResource LastUpdate { get; set; }

        public string LastChangeId { get; set; }

        public string LastGarbageCollectedChangeId { get; set; }

        public string UpdateProtocol { get; set; }

        public string UpdateState { get; set; }

        public string Timestamp { get; set; }

        /// <summary>
        /// Nullable so that an absent flag stays distinct from an explicit true or false.
        /// </summary>
        public Nullable<bool> Republish { get; set; }

        public V3ChangeResource[] Changes { get; set; }

        public Link[] Links { get; set; }

        public V3TimelinePropertyResource[] Properties { get; set; }
    }
}
