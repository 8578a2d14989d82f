using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace ManicTime.Client.Tracker.TimelineCommandGenerators.TimelineFactories
{
    internal static class GroupColors
    {
        /// <summary>
        /// The same key gives the same color in every run.
        /// </summary>
        public static Color FromKey(string key)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(key ?? ""));
            return Color.FromArgb(hash[0], hash[1], hash[2]);
        }
    }
}
