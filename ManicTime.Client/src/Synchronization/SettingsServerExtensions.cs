using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using ManicTime.Client.ServerCommunication;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// Reads the servers from the "servers" setting; only servers with a url count.
    /// </summary>
    public static class SettingsServerExtensions
    {
        /// <summary>
        /// The first server with a url, or null.
        /// </summary>
        public static SettingsServer GetServer(this GlobalAppSettingsSnapshot appSettings)
        {
            return appSettings.GetAllValidServers().FirstOrDefault();
        }

        public static IEnumerable<SettingsServer> GetAllValidServers(this GlobalAppSettingsSnapshot appSettings)
        {
            return (appSettings.Get<JArray>("servers") ?? new JArray())
                .Children<JObject>()
                .Select(CreateServer)
                .Where(s => !string.IsNullOrEmpty(s.Url))
                .ToArray();
        }

        /// <summary>
        /// A missing serverType reads as Home, the enum's default.
        /// </summary>
        private static SettingsServer CreateServer(JObject json)
        {
            return new SettingsServer
            {
                Id = (string)json["id"],
                Url = (string)json["url"],
                ServerType = json["serverType"]?.ToObject<SettingsServerType>() ?? default,
                IsSyncPaused = (bool?)json["isSyncPaused"] ?? false,
                SyncInterval = (int?)json["syncInterval"],
                Timelines = json["timelines"]?.ToObject<SettingsServerTimeline[]>() ?? new SettingsServerTimeline[0],
                DefaultRequestHeaders = json["defaultRequestHeaders"]?.ToObject<Dictionary<string, string>>()?.ToArray() ?? new KeyValuePair<string, string>[0],
                Credentials = CreateCredentials(json["authentication"] as JObject)
            };
        }

        /// <summary>
        /// "ntlm" takes username and password, "bearer" a token that the server's token endpoint
        /// issued; any other type, or none, sends no credentials.
        /// </summary>
        private static IServerHttpCredentials CreateCredentials(JObject authentication)
        {
            switch ((string)authentication?["type"])
            {
                case "ntlm":
                    return new NtlmCredentials(new NetworkCredential((string)authentication["username"], (string)authentication["password"]));
                case "bearer":
                    return new BearerCredentials((string)authentication["token"]);
                default:
                    return NoCredentials.Value;
            }
        }
    }
}
