// Stand-in for the sync server: an in-memory HTTP server on 127.0.0.1 that answers the V3 and V2
// API calls the client makes.
using System;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace SyncServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>
        /// Options: --urls http://127.0.0.1:PORT (0 = any free port), --auth none|ntlm|bearer,
        /// --user NAME:PASSWORD, --version X.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var urls = "http://127.0.0.1:0";
            var auth = "none";
            var user = "user:password";
            var version = "5.0.0.0";
            for (var i = 0; i < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--urls": urls = args[i + 1]; break;
                    case "--auth": auth = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--version": version = args[i + 1]; break;
                    default: throw new ArgumentException("Unknown option: " + args[i]);
                }
            }
            if (auth != "none" && auth != "ntlm" && auth != "bearer")
            {
                throw new ArgumentException("Unknown auth: " + auth);
            }
            foreach (var url in urls.Split(';'))
            {
                if (new Uri(url).Host != "127.0.0.1")
                {
                    throw new ArgumentException("Only 127.0.0.1 may be bound: " + url);
                }
            }
            var userName = user.Substring(0, user.IndexOf(':'));
            var password = user.Substring(user.IndexOf(':') + 1);
            var serverVersion = Version.Parse(version);

            // No config file watchers: tests start many servers in one process.
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new[] { "--hostBuilder:reloadConfigOnChange=false" } });
            builder.WebHost.UseUrls(urls);
            var app = builder.Build();
            var store = new SyncStore();

            app.Use(async (context, next) =>
            {
                context.Response.Headers["X-Server-Version"] = version;
                context.Response.Headers["X-Server-Environment-Id"] = store.ServerEnvironmentId;
                if (auth == "ntlm")
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.Headers.WWWAuthenticate = "NTLM";
                    return;
                }
                if (auth == "bearer" && context.Request.Path != "/token" && !store.IsValidToken(BearerToken(context.Request)))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    context.Response.Headers.WWWAuthenticate = "Bearer realm=\"SyncServer\"";
                    // The client reads the token link from this body.
                    if (context.Request.Path == "/" && HttpMethods.IsGet(context.Request.Method))
                    {
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsync(Home(context.Request, true).ToJsonString());
                    }
                    return;
                }
                store.Touch(Caller.From(context.Request));
                await next(context);
            });

            app.MapGet("/", (HttpRequest r) => SyncStore.Json(Home(r, auth == "bearer")));
            app.MapPost("/token", async (HttpRequest r) =>
            {
                var form = await r.ReadFormAsync();
                if (form["grant_type"] != "password")
                {
                    return SyncStore.Json(new JsonObject { ["error"] = "unsupported_grant_type" }, StatusCodes.Status400BadRequest);
                }
                if (form["username"] != userName || form["password"] != password)
                {
                    return SyncStore.Json(new JsonObject { ["error"] = "invalid_grant" }, StatusCodes.Status400BadRequest);
                }
                return SyncStore.Json(new JsonObject { ["token"] = store.IssueToken() });
            });

            // V3 timelines
            app.MapGet("/timelines", (HttpRequest r) => store.GetTimelines(BaseUrl(r), Caller.From(r), Query(r, "timelineKey"),
                bool.TryParse(Query(r, "ownedOnly"), out var ownedOnly) && ownedOnly, Query(r, "environmentId"), Query(r, "schemaName")));
            app.MapPost("/timelines", async (HttpRequest r) => store.PublishTimeline(BaseUrl(r), Caller.From(r), await JsonNode.ParseAsync(r.Body)));
            app.MapGet("/timelines/{key}", (HttpRequest r, string key) => store.GetTimeline(BaseUrl(r), key));
            app.MapDelete("/timelines/{key}", (string key) => store.DeleteTimeline(key));
            app.MapGet("/timelines/{key}/changes", (HttpRequest r, string key) => store.GetChanges(BaseUrl(r), key, Query(r, "afterChangeId"),
                int.TryParse(Query(r, "maxChangeCount"), out var max) ? max : (int?)null));
            app.MapPost("/timelines/{key}/changes", async (HttpRequest r, string key) => store.AddChanges(BaseUrl(r), key, await JsonNode.ParseAsync(r.Body)));
            // Older servers' endpoint, present only from 4.0 to below 5.0.
            if (serverVersion >= new Version(4, 0) && serverVersion < new Version(5, 0))
            {
                app.MapPost("/personal/dayview/createservertagtimeline", () => store.CreateServerTagTimeline());
            }

            // V3 environments
            app.MapGet("/environments", (HttpRequest r) => store.GetEnvironments(Caller.From(r),
                bool.TryParse(Query(r, "ownedOnly"), out var ownedOnly) && ownedOnly));
            app.MapPost("/environments", async (HttpRequest r) => store.ReplaceEnvironment(Caller.From(r), await JsonNode.ParseAsync(r.Body)));

            // V2
            app.MapGet("/tagcombinationlist", (HttpRequest r, HttpResponse response) => store.GetTagCombinationList(BaseUrl(r), r.Headers.IfNoneMatch, response));
            app.MapPost("/tagcombinationlist", async (HttpRequest r, HttpResponse response) => store.PublishTagCombinationList(BaseUrl(r), await JsonNode.ParseAsync(r.Body), response));
            app.MapPut("/clientState", async (HttpRequest r) => store.PutClientState(Caller.From(r), await JsonNode.ParseAsync(r.Body)));
            app.MapGet("/clientState", (HttpRequest r) => store.GetClientState(Caller.From(r)));

            return app;
        }

        private static JsonObject Home(HttpRequest request, bool withToken)
        {
            var baseUrl = BaseUrl(request);
            var links = new JsonArray(SyncStore.Link("manictime/timelines", baseUrl + "/timelines"),
                                      SyncStore.Link("manictime/environments", baseUrl + "/environments"));
            if (withToken)
            {
                links.Add(SyncStore.Link("manictime/token", baseUrl + "/token"));
            }
            links.Add(SyncStore.Link("manictime/tagcombinationlist", baseUrl + "/tagcombinationlist"));
            links.Add(SyncStore.Link("manictime/clientState", baseUrl + "/clientState"));
            return new JsonObject { ["links"] = links };
        }

        private static string BaseUrl(HttpRequest request)
        {
            return request.Scheme + "://" + request.Host + request.PathBase;
        }

        /// <summary>
        /// Null for an absent or empty parameter.
        /// </summary>
        private static string Query(HttpRequest request, string name)
        {
            var value = request.Query[name].ToString();
            return value.Length == 0 ? null : value;
        }

        private static string BearerToken(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;
        }
    }
}
