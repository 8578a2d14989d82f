/*
 * Holds a list of tag combinations as strings, plus links returned by the server.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }

        public V2Link[] Links { get; set; }
    }
}
