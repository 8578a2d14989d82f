/*
 * Request body for posting changes, carrying the schema, the expected environment and last change
 * id, and the changes.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangesPostRequestResource
    {
        public V3TimelineSchemaResource Schema { get; set; }

        public string ExpectedEnvironmentId { get; set; }

        public string ExpectedLastChangeId { get; set; }

        public V3ChangeResource[] Changes { get; set; }
    }
}
