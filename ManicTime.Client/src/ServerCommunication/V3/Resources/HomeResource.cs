/*
 * Entry-point resource for version 3, exposing its endpoints as links.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class HomeResource
    {
        public Link[] Links { get; set; }
    }
}
