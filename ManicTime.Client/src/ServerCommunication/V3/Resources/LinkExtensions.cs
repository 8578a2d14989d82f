/*
 * Looks up a version 3 link's URL by relation name, yielding null when the array or a match is
 * absent.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public static class LinkExtensions
    {
        public static string Url(this Link[] links, string rel)
        {
            // SingleOrDefault throws InvalidOperationException if more than one link has the same
            // relation.
            return links?.SingleOrDefault(l => l.Rel == rel)?.Href;
        }
    }
}
