using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Client.Servers
{
    /// <summary>
    /// Timeline links by server url, timeline key and rel, so later calls can skip looking them up.
    /// </summary>
    public class UrlCache
    {
        private readonly ConcurrentDictionary<(string ServerUrl, string TimelineKey, string Rel), string> _urls =
            new ConcurrentDictionary<(string ServerUrl, string TimelineKey, string Rel), string>();

        public void AddTimelineUrl(string serverUrl, string timelineKey, string rel, string url)
        {
            _urls[(serverUrl, timelineKey, rel)] = url;
        }

        /// <summary>
        /// Null when no link is cached.
        /// </summary>
        public string GetTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            return _urls.TryGetValue((serverUrl, timelineKey, rel), out var url) ? url : null;
        }

        public void RemoveTimelineUrl(string serverUrl, string timelineKey, string rel)
        {
            _urls.TryRemove((serverUrl, timelineKey, rel), out _);
        }
    }
}
