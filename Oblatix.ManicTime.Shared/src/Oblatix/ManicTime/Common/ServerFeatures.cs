using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Common
{
    /// <summary>
    /// Server features and the first server version that has each.
    /// </summary>
    public static class ServerFeatures
    {
        public const string CreateServerTagTimeline = "CreateServerTagTimeline";
        public const string ServerTagTimeline = "ServerTagTimeline";

        private static readonly Dictionary<string, Version> MinServerVersions = new Dictionary<string, Version>
        {
            { ServerTagTimeline, new Version(4, 0, 0, 0) },
            { CreateServerTagTimeline, new Version(5, 0, 0, 0) }
        };

        public static Version GetMinServerVersionForFeature(string feature)
        {
            return MinServerVersions[feature];
        }

        /// <summary>
        /// False for an unknown server version.
        /// </summary>
        public static bool SupportsFeature(string feature, Version serverVersion)
        {
            return serverVersion != null && serverVersion >= GetMinServerVersionForFeature(feature);
        }
    }
}
