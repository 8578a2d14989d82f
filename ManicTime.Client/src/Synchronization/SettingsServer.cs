using System.Collections.Generic;
using ManicTime.Client.ServerCommunication;

namespace ManicTime.Client.Synchronization
{
    /// <summary>
    /// One entry of the "servers" setting.
    /// </summary>
    public class SettingsServer
    {
        public string Id { get; set; }

        public string Url { get; set; }

        public SettingsServerType ServerType { get; set; }

        public bool IsSyncPaused { get; set; }

        /// <summary>
        /// Seconds; null leaves the interval to the scheduler.
        /// </summary>
        public int? SyncInterval { get; set; }

        public SettingsServerTimeline[] Timelines { get; set; } = new SettingsServerTimeline[0];

        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; } = new KeyValuePair<string, string>[0];

        public IServerHttpCredentials Credentials { get; set; } = NoCredentials.Value;
    }
}
