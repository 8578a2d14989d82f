/*
 * One version 3 hypermedia link: a relation name and its target URL.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class Link
    {
        public string Rel { get; set; }

        public string Href { get; set; }
    }
}
