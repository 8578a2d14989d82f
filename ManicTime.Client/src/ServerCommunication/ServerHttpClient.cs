using System;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.V2;
using ManicTime.Client.ServerCommunication.V2.Resources;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using Oblatix.ManicTime.Client.Servers;

namespace ManicTime.Client.ServerCommunication
{
    /// <summary>
    /// One server's API V3 and V2 over one sender; disposing it closes the sender's connections.
    /// </summary>
    public class ServerHttpClient : IDisposable
    {
        /// <summary>
        /// Shared by both APIs. Dispose disposes it, so any other user of the same sender loses it
        /// too.
        /// </summary>
        private readonly ServerHttpClientSender _sender;
        private readonly ServerApiV3 _serverApiV3;
        private readonly ServerApiV2 _serverApiV2;

        public ServerHttpClient(ServerHttpClientSender sender, string serverUrl, UrlCache urlCache)
        {
            _sender = sender;
            _serverApiV3 = new ServerApiV3(sender, serverUrl, urlCache);
            // Only V3 takes the UrlCache; V2 calls are built without it.
            _serverApiV2 = new ServerApiV2(sender, serverUrl);
        }

        public Task<ServerHttpResponse<TimelineResource>> PublishTimelineAsync(string timelineKey, string name, V3TimelineSchemaResource schema, V3TimelinePropertyResource[] properties, bool republish, CancellationToken cancellationToken)
        {
            return _serverApiV3.PublishTimeline(timelineKey, name, schema, properties, republish, cancellationToken);
        }

        public Task<ServerHttpResponse<TimelineResource>> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken)
        {
            return _serverApiV3.GetTimelineAsync(timelineKey, cancellationToken);
        }

        /// <summary>
        /// The filters go to V3 as given; this client adds no defaults.
        /// </summary>
        public Task<ServerHttpResponse<TimelinesResource>> GetTimelinesAsync(string timelineKey, bool ownedOnly, string environmentId, string schemaName, CancellationToken cancellationToken)
        {
            return _serverApiV3.GetTimelinesAsync(timelineKey, ownedOnly, environmentId, schemaName, cancellationToken);
        }

        /// <summary>
        /// afterChangeId and maxChangeCount are passed on unchanged, nulls included.
        /// </summary>
        public Task<ServerHttpResponse<TimelineResource>> GetChangesAsync(string timelineKey, string afterChangeId, int? maxChangeCount, CancellationToken cancellationToken)
        {
            return _serverApiV3.GetChangesAsync(timelineKey, afterChangeId, maxChangeCount, cancellationToken);
        }

        public Task<ServerHttpResponse<TimelineResource>> SendChangesAsync(string timelineKey, V3ChangesPostRequestResource changes, CancellationToken cancellationToken)
        {
            return _serverApiV3.SendChangesAsync(timelineKey, changes, cancellationToken);
        }

        /// <summary>
        /// Null when the server has no tag combination list; Resource is null when it is not
        /// modified since etag.
        /// </summary>
        public Task<ServerHttpResponse<TagCombinationListResource>> GetTagCombinationListAsync(string etag, CancellationToken cancellationToken)
        {
            return _serverApiV2.GetTagCombinationListAsync(etag, cancellationToken);
        }

        /// <summary>
        /// Disposes the sender this client was given, not only the API objects built on it.
        /// </summary>
        public void Dispose()
        {
            _sender.Dispose();
        }
    }
}
