// Stand-in for the sync server: its in-memory data (timelines with their change logs,
// environments, tokens, the tag combination list and client states), behind one lock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace SyncServer
{
    /// <summary>
    /// The calling device, from the X-Environment-Id, X-Device-Name and X-Application headers.
    /// </summary>
    public record Caller(string EnvironmentId, string DeviceName, string Application)
    {
        public static Caller From(HttpRequest request)
        {
            return new Caller(Header(request, "X-Environment-Id"), Header(request, "X-Device-Name"), Header(request, "X-Application"));
        }

        private static string Header(HttpRequest request, string name)
        {
            var value = request.Headers[name].ToString();
            return value.Length == 0 ? null : value;
        }
    }

    public class SyncStore
    {
        private const string TagSchemaName = "CyveTor/Tags";

        // Writes stored values as they came, without escaping characters such as '+'.
        private static readonly JsonSerializerOptions WriteOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        private readonly object _lock = new object();
        private readonly Dictionary<string, Timeline> _timelines = new Dictionary<string, Timeline>();
        private readonly Dictionary<string, EnvironmentEntry> _environments = new Dictionary<string, EnvironmentEntry>();
        private readonly Dictionary<string, JsonNode> _clientStates = new Dictionary<string, JsonNode>();
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private JsonNode _tagCombinations = new JsonArray();
        private int _tagCombinationsVersion = 1;
        private long _lastTimestamp;

        public string ServerEnvironmentId { get; } = Guid.NewGuid().ToString("N");

        public static JsonObject Link(string rel, string href)
        {
            return new JsonObject { ["rel"] = rel, ["href"] = href };
        }

        public static IResult Json(JsonNode node, int statusCode = StatusCodes.Status200OK)
        {
            return Results.Content(node.ToJsonString(WriteOptions), "application/json", null, statusCode);
        }

        public string IssueToken()
        {
            lock (_lock)
            {
                var token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                return token;
            }
        }

        public bool IsValidToken(string token)
        {
            lock (_lock)
            {
                return token != null && _tokens.Contains(token);
            }
        }

        /// <summary>
        /// Records the caller's environment; a request without an environment id is not recorded.
        /// </summary>
        public void Touch(Caller caller)
        {
            if (caller.EnvironmentId == null)
            {
                return;
            }
            lock (_lock)
            {
                _environments[caller.EnvironmentId] = new EnvironmentEntry
                {
                    DeviceName = caller.DeviceName,
                    Application = caller.Application,
                    UpdatedUtcTime = DateTimeOffset.UtcNow,
                    Timestamp = NextTimestamp()
                };
            }
        }

        public IResult GetTimelines(string baseUrl, Caller caller, string timelineKey, bool ownedOnly, string environmentId, string schemaName)
        {
            lock (_lock)
            {
                var timelines = _timelines.Values
                    .Where(t => timelineKey == null || t.Key == timelineKey)
                    .Where(t => !ownedOnly || t.HomeEnvironmentId == caller.EnvironmentId)
                    .Where(t => environmentId == null || t.HomeEnvironmentId == environmentId)
                    .Where(t => schemaName == null || (string)t.Schema?["name"] == schemaName)
                    .Select(t => (JsonNode)Resource(t, baseUrl))
                    .ToArray();
                return Json(new JsonObject { ["timelines"] = new JsonArray(timelines) });
            }
        }

        /// <summary>
        /// A null key creates a server-homed tag timeline; a given key is homed in the caller's
        /// environment and replaces an existing one only when republish is true.
        /// </summary>
        public IResult PublishTimeline(string baseUrl, Caller caller, JsonNode body)
        {
            lock (_lock)
            {
                var key = (string)body["timelineKey"];
                var schema = body["schema"];
                Timeline timeline;
                if (key == null)
                {
                    if ((string)schema?["name"] != TagSchemaName)
                    {
                        return Results.BadRequest();
                    }
                    timeline = AddServerTimeline((string)body["name"] ?? "Tags", schema.DeepClone());
                }
                else
                {
                    if (_timelines.ContainsKey(key) && (bool?)body["republish"] != true)
                    {
                        return Results.Conflict();
                    }
                    timeline = new Timeline
                    {
                        Key = key,
                        Name = (string)body["name"],
                        Schema = schema?.DeepClone(),
                        HomeEnvironmentId = caller.EnvironmentId,
                        HomeDeviceName = caller.DeviceName,
                        Timestamp = NextTimestamp()
                    };
                    _timelines[key] = timeline;
                }
                timeline.Properties = body["properties"]?.DeepClone() ?? new JsonArray();
                return Json(Resource(timeline, baseUrl), StatusCodes.Status201Created);
            }
        }

        public IResult CreateServerTagTimeline()
        {
            lock (_lock)
            {
                var schema = new JsonObject { ["name"] = TagSchemaName, ["version"] = "1.0.0.0", ["baseSchema"] = null };
                return Json(new JsonObject { ["timelineKey"] = AddServerTimeline("Tags", schema).Key });
            }
        }

        public IResult GetTimeline(string baseUrl, string key)
        {
            lock (_lock)
            {
                return _timelines.TryGetValue(key, out var timeline) ? Json(Resource(timeline, baseUrl)) : Results.NotFound();
            }
        }

        public IResult DeleteTimeline(string key)
        {
            lock (_lock)
            {
                return _timelines.Remove(key) ? Results.NoContent() : Results.NotFound();
            }
        }

        /// <summary>
        /// An afterChangeId missing from the log gives the body null: the logs have diverged.
        /// </summary>
        public IResult GetChanges(string baseUrl, string key, string afterChangeId, int? maxChangeCount)
        {
            lock (_lock)
            {
                if (!_timelines.TryGetValue(key, out var timeline))
                {
                    return Results.NotFound();
                }
                var start = 0;
                if (afterChangeId != null)
                {
                    start = timeline.Changes.FindIndex(c => (string)c["changeId"] == afterChangeId) + 1;
                    if (start == 0)
                    {
                        return Results.Content("null", "application/json");
                    }
                }
                var changes = timeline.Changes.Skip(start).Take(maxChangeCount ?? int.MaxValue).Select(c => c.DeepClone()).ToArray();
                var resource = Resource(timeline, baseUrl);
                resource["changes"] = new JsonArray(changes);
                return Json(resource);
            }
        }

        /// <summary>
        /// 409 unless the expected environment id and last change id match the timeline's.
        /// </summary>
        public IResult AddChanges(string baseUrl, string key, JsonNode body)
        {
            lock (_lock)
            {
                if (!_timelines.TryGetValue(key, out var timeline))
                {
                    return Results.NotFound();
                }
                if ((string)body["expectedEnvironmentId"] != timeline.HomeEnvironmentId || (string)body["expectedLastChangeId"] != timeline.LastChangeId)
                {
                    return Results.Conflict();
                }
                foreach (var change in body["changes"].AsArray())
                {
                    timeline.Changes.Add(change.DeepClone());
                }
                timeline.Timestamp = NextTimestamp();
                return Json(Resource(timeline, baseUrl));
            }
        }

        public IResult GetEnvironments(Caller caller, bool ownedOnly)
        {
            lock (_lock)
            {
                var environments = _environments
                    .Where(e => !ownedOnly || e.Key == caller.EnvironmentId)
                    .Select(e => (JsonNode)new JsonObject
                    {
                        ["deviceDisplayName"] = e.Value.DeviceName,
                        ["updatedUtcTime"] = e.Value.UpdatedUtcTime,
                        ["timeStamp"] = e.Value.Timestamp,
                        ["environment"] = new JsonObject
                        {
                            ["environmentId"] = e.Key,
                            ["deviceName"] = e.Value.DeviceName,
                            ["application"] = e.Value.Application
                        }
                    })
                    .ToArray();
                return Json(new JsonObject { ["environments"] = new JsonArray(environments) });
            }
        }

        /// <summary>
        /// The caller's environment takes the place of replaceEnvironmentId: its timelines are
        /// re-homed to the caller and its entry is removed.
        /// </summary>
        public IResult ReplaceEnvironment(Caller caller, JsonNode body)
        {
            lock (_lock)
            {
                var replaceEnvironmentId = (string)body["replaceEnvironmentId"];
                foreach (var timeline in _timelines.Values.Where(t => t.HomeEnvironmentId == replaceEnvironmentId))
                {
                    timeline.HomeEnvironmentId = caller.EnvironmentId;
                    timeline.HomeDeviceName = caller.DeviceName;
                    timeline.Timestamp = NextTimestamp();
                }
                _environments.Remove(replaceEnvironmentId);
                return Json(body);
            }
        }

        /// <summary>
        /// 304 without a body when ifNoneMatch is the current ETag.
        /// </summary>
        public IResult GetTagCombinationList(string baseUrl, string ifNoneMatch, HttpResponse response)
        {
            lock (_lock)
            {
                var etag = "\"" + _tagCombinationsVersion.ToString(CultureInfo.InvariantCulture) + "\"";
                response.Headers.ETag = etag;
                if (ifNoneMatch == etag)
                {
                    return Results.StatusCode(StatusCodes.Status304NotModified);
                }
                return Json(new JsonObject
                {
                    ["tagCombinations"] = _tagCombinations.DeepClone(),
                    ["links"] = new JsonArray(Link("self", baseUrl + "/tagcombinationlist"))
                });
            }
        }

        public IResult PublishTagCombinationList(string baseUrl, JsonNode body, HttpResponse response)
        {
            lock (_lock)
            {
                _tagCombinations = body["tagCombinations"]?.DeepClone() ?? new JsonArray();
                _tagCombinationsVersion++;
                return GetTagCombinationList(baseUrl, null, response);
            }
        }

        public IResult PutClientState(Caller caller, JsonNode body)
        {
            lock (_lock)
            {
                _clientStates[caller.EnvironmentId ?? ""] = body.DeepClone();
                return Results.NoContent();
            }
        }

        public IResult GetClientState(Caller caller)
        {
            lock (_lock)
            {
                return _clientStates.TryGetValue(caller.EnvironmentId ?? "", out var state) ? Json(state.DeepClone()) : Results.NotFound();
            }
        }

        private Timeline AddServerTimeline(string name, JsonNode schema)
        {
            var timeline = new Timeline
            {
                Key = Guid.NewGuid().ToString("N"),
                Name = name,
                Schema = schema,
                HomeEnvironmentId = ServerEnvironmentId,
                HomeDeviceName = Environment.MachineName,
                Properties = new JsonArray(),
                Timestamp = NextTimestamp()
            };
            _timelines[timeline.Key] = timeline;
            return timeline;
        }

        private string NextTimestamp()
        {
            return (++_lastTimestamp).ToString(CultureInfo.InvariantCulture);
        }

        private static JsonObject Resource(Timeline timeline, string baseUrl)
        {
            var self = baseUrl + "/timelines/" + Uri.EscapeDataString(timeline.Key);
            return new JsonObject
            {
                ["timelineKey"] = timeline.Key,
                ["name"] = timeline.Name,
                ["schema"] = timeline.Schema?.DeepClone(),
                ["homeEnvironment"] = new JsonObject { ["environmentId"] = timeline.HomeEnvironmentId, ["deviceName"] = timeline.HomeDeviceName },
                ["lastChangeId"] = timeline.LastChangeId,
                ["lastGarbageCollectedChangeId"] = null,
                ["updateProtocol"] = "Changes",
                ["timestamp"] = timeline.Timestamp,
                ["properties"] = timeline.Properties.DeepClone(),
                ["links"] = new JsonArray(Link("self", self), Link("manictime/getchanges", self + "/changes"), Link("manictime/addchanges", self + "/changes"))
            };
        }

        private class Timeline
        {
            public string Key { get; set; }
            public string Name { get; set; }
            public JsonNode Schema { get; set; }
            public string HomeEnvironmentId { get; set; }
            public string HomeDeviceName { get; set; }
            public JsonNode Properties { get; set; }
            public string Timestamp { get; set; }
            public List<JsonNode> Changes { get; } = new List<JsonNode>();

            public string LastChangeId => Changes.Count == 0 ? null : (string)Changes[Changes.Count - 1]["changeId"];
        }

        private class EnvironmentEntry
        {
            public string DeviceName { get; set; }
            public string Application { get; set; }
            public DateTimeOffset UpdatedUtcTime { get; set; }
            public string Timestamp { get; set; }
        }
    }
}
