/*
 * Entry-point resource whose links name the other endpoints by relation.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class V2HomeResource
    {
        public V2Link[] Links { get; set; }
    }
}
