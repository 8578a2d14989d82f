using System;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Tags
{
    public static class TagUtil
    {
        /// <summary>
        /// "a, B,,b" gives ["a", "B"]: split on commas, trimmed, empties dropped, and of tags that
        /// differ only in case the first is kept.
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            return tagCombination.Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
