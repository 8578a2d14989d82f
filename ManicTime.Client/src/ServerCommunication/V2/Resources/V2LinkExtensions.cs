/*
 * Finds the URL for a relation name in a link array, returning null when the array or a match is
 * missing.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public static class V2LinkExtensions
    {
        public static string Url(this V2Link[] links, string rel)
        {
            // SingleOrDefault throws InvalidOperationException if two links share the relation;
            // the comparison is ordinal and case-sensitive.
            return links?.SingleOrDefault(l => l.Rel == rel)?.Href;
        }
    }
}
