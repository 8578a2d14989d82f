using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.Exceptions;
using ManicTime.Client.ServerCommunication.V2;
using ManicTime.Client.ServerCommunication.V2.Resources;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Client.Storage;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.SslCertificates;
using ManicTime.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Client.Servers;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Tests
{
    public class ServerApiTests : IDisposable
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly TestData _data = new TestData();
        private readonly IContainer _container;

        public ServerApiTests()
        {
            _container = _data.BuildStorageContainer(b =>
            {
                b.RegisterModule<ClientStorageModule>();
                b.RegisterModule<ClientStorageServerCommunicationModule>();
            });
        }

        public void Dispose()
        {
            // The container is disposed before the data it was built on.
            _container.Dispose();
            _data.Dispose();
        }

        [Fact]
        public async Task SignInReadsTheSchemeChecksNtlmAndGetsOAuthTokens()
        {
            // Only the bearer server has the user alice with password secret.
            var (bearer, bearerUrl) = await TestData.StartSyncServerAsync("--auth", "bearer", "--user", "alice:secret");
            var (ntlm, ntlmUrl) = await TestData.StartSyncServerAsync("--auth", "ntlm");
            using (var sender = TestData.CreateSender(_container))
            {
                var bearerApi = new ServerApiV3(sender, bearerUrl, new UrlCache());
                Assert.Equal(HttpAuthenticationMethods.Bearer, await bearerApi.GetAuthenticationTypeAsync(None));
                var good = await bearerApi.AuthenticateOAuthAsync("alice", "secret", None);
                Assert.Equal(HttpAuthenticationStatus.Success, good.Status);
                Assert.NotNull(good.AccessToken);
                Assert.Equal(HttpAuthenticationStatus.InvalidCredentials, (await bearerApi.AuthenticateOAuthAsync("alice", "wrong", None)).Status);
                // A bearer server reports NTLM as unsupported rather than as invalid credentials.
                Assert.Equal(HttpAuthenticationStatus.UnsupportedAuthenticationMethod,
                    (await bearerApi.AuthenticateNtlmAsync(new NetworkCredential("alice", "secret"), None)).Status);

                // The issued token opens the API.
                using (var client = _container.Resolve<ServerHttpClientFactory>().CreateHttpClient(bearerUrl, new BearerCredentials(good.AccessToken), new KeyValuePair<string, string>[0]))
                {
                    Assert.Empty((await client.GetTimelinesAsync(null, false, null, null, None)).Resource.Timelines);
                }

                var ntlmApi = new ServerApiV3(sender, ntlmUrl, new UrlCache());
                Assert.Equal(HttpAuthenticationMethods.Ntlm, await ntlmApi.GetAuthenticationTypeAsync(None));
                // The stand-in answers every request with the NTLM challenge, so it refuses any credentials.
                Assert.Equal(HttpAuthenticationStatus.InvalidCredentials, (await ntlmApi.AuthenticateNtlmAsync(new NetworkCredential("u", "p"), None)).Status);
                // An NTLM server reports OAuth as unsupported.
                Assert.Equal(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, (await ntlmApi.AuthenticateOAuthAsync("u", "p", None)).Status);
            }

            await bearer.StopAsync();
            await ntlm.StopAsync();
        }

        [Fact]
        public async Task TimelinesChangesAndEnvironments()
        {
            var (server, url) = await TestData.StartSyncServerAsync();
            var urlCache = new UrlCache();
            using (var sender = TestData.CreateSender(_container))
            {
                var api = new ServerApiV3(sender, url, urlCache);
                var schema = V3TimelineSchemaResource.Create(ChangeLogSchemas.Applications.Type);
                var published = await api.PublishTimeline("t1", "Applications", schema, null, false, None);
                Assert.Equal("t1", published.Resource.TimelineKey);
                // The environment id comes back with the published timeline.
                Assert.NotNull(published.ServerEnvironmentId);
                Assert.Equal("t1", (await api.GetTimelinesAsync(null, true, null, schema.Name, None)).Resource.Timelines.Single().TimelineKey);

                // The first get caches the self link, the second goes through it.
                Assert.NotNull((await api.GetTimelineAsync("t1", None)).Resource);
                // The self link is cached per server URL and timeline key.
                Assert.NotNull(urlCache.GetTimelineUrl(url, "t1", "self"));
                Assert.NotNull((await api.GetTimelineAsync("t1", None)).Resource);

                // A group change with entity id 1 and key "g".
                var change = Change.CreateNew(RandomSequence.Create(1), EntityTypes.Group, 1, new EntityValues(new KeyValuePair<string, object>("key", "g")));
                var sent = await api.SendChangesAsync("t1", new V3ChangesPostRequestResource
                {
                    Schema = schema,
                    ExpectedEnvironmentId = published.Resource.HomeEnvironment.EnvironmentId,
                    Changes = new[] { V3ChangeResource.Create(change) }
                }, None);
                // The server answers with the last change id in its formatted form.
                Assert.Equal(change.ChangeId.Format(), sent.Resource.LastChangeId);
                var read = (await api.GetChangesAsync("t1", null, 10, None)).Resource.Changes.Single().CreateChange();
                Assert.Equal(change.ChangeId, read.ChangeId);
                Assert.Equal("g", read.NewValues.GetValue<string>("key"));

                // The server refuses this delete with 409, which the API raises as
                // HttpStatusCodeException.
                var refused = await Assert.ThrowsAsync<HttpStatusCodeException>(() => api.SendChangesAsync("t1", new V3ChangesPostRequestResource
                {
                    Schema = schema,
                    ExpectedEnvironmentId = published.Resource.HomeEnvironment.EnvironmentId,
                    Changes = new[] { V3ChangeResource.Create(change.CreateDelete(change.ChangeId.Next())) }
                }, None));
                Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);

                var environments = (await api.GetEnvironmentsAsync(false, None)).Resource.Environments;
                Assert.Contains(environments, e => e.Environment.EnvironmentId == published.Resource.HomeEnvironment.EnvironmentId);
                // The server echoes the environment id to be replaced.
                Assert.Equal("old", (await api.PostEnvironmentAsync(new V3EnvironmentPostResource { ReplaceEnvironmentId = "old" }, None)).Resource.ReplaceEnvironmentId);

                // After a delete the cached link fails; the fallback finds no timeline.
                await api.DeleteTimelineAsync("t1", None);
                // The deleted timeline reads as a null resource rather than an exception.
                Assert.Null((await api.GetTimelineAsync("t1", None)).Resource);
                // The link that failed is dropped from the cache.
                Assert.Null(urlCache.GetTimelineUrl(url, "t1", "self"));
            }

            await server.StopAsync();
        }

        [Fact]
        public async Task OlderServersCreateTagTimelinesThroughTheirOwnPathOrRefuse()
        {
            var (older, olderUrl) = await TestData.StartSyncServerAsync("--version", "4.5.0.0");
            var (oldest, oldestUrl) = await TestData.StartSyncServerAsync("--version", "3.0.0.0");
            var schema = V3TimelineSchemaResource.Create(ChangeLogSchemas.Tag.Type);
            using (var sender = TestData.CreateSender(_container))
            {
                var created = await new ServerApiV3(sender, olderUrl, new UrlCache()).PublishTimeline(null, null, schema, null, false, None);
                Assert.Equal(ChangeLogSchemas.Tag.Type.Name, created.Resource.Schema.Name);
                var refused = await Assert.ThrowsAsync<ServerVersionNotSupportedException>(
                    () => new ServerApiV3(sender, oldestUrl, new UrlCache()).PublishTimeline(null, null, schema, null, false, None));
                Assert.Equal(new Version(5, 0, 0, 0), refused.MinSupportedVersion);
            }

            await older.StopAsync();
            await oldest.StopAsync();
        }

        [Fact]
        public async Task TagCombinationListWithETagsAndClientState()
        {
            var (server, url) = await TestData.StartSyncServerAsync();
            using (var sender = TestData.CreateSender(_container))
            {
                var api = new ServerApiV2(sender, url);
                var first = await api.GetTagCombinationListAsync(null, None);
                Assert.Empty(first.Resource.TagCombinations);
                // Sending back the current ETag gives 304 Not Modified with no resource.
                var notModified = await api.GetTagCombinationListAsync(first.ETag, None);
                Assert.Equal(HttpStatusCode.NotModified, notModified.StatusCode);
                Assert.Null(notModified.Resource);

                await api.PublishTagCombinationListAsync(new[] { "a, b", "c" }, None);
                // After a publish, the old ETag no longer matches and the new list comes back.
                var changed = await api.GetTagCombinationListAsync(first.ETag, None);
                Assert.Equal(new[] { "a, b", "c" }, changed.Resource.TagCombinations);
                Assert.NotEqual(first.ETag, changed.ETag);

                // Success here means any status below 300 (Ambiguous).
                Assert.True((await api.PublishClientStateAsync(new ClientStateResource { StopwatchState = new StopwatchStateResource { Tags = "a" } }, None)).StatusCode < HttpStatusCode.Ambiguous);
            }

            await server.StopAsync();
        }

        [Fact]
        public async Task SavedCertificateExceptionMakesASelfSignedServerTrusted()
        {
            using (var rsa = RSA.Create(2048))
            {
                // Valid from a day before until a day after now, so small clock differences do not
                // matter.
                var certificate = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                // A PFX round trip gives the certificate a stored private key; on Windows,
                // SslStream cannot use the ephemeral key that CreateSelfSigned leaves.
                certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                var builder = WebApplication.CreateBuilder();
                // Port 0 lets the system pick a free port.
                builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
                var server = builder.Build();
                // The root document links to the timelines at the port actually bound.
                server.MapGet("/", (HttpContext c) => Results.Json(new { links = new[] { new { rel = "manictime/timelines", href = $"https://127.0.0.1:{c.Connection.LocalPort}/timelines" } } }));
                server.MapGet("/timelines", () => Results.Json(new { timelines = new object[0] }));
                await server.StartAsync();
                var url = server.Urls.Single();

                var factory = _container.Resolve<ServerHttpClientFactory>();
                using (var client = factory.CreateHttpClient(url, NoCredentials.Value, new KeyValuePair<string, string>[0]))
                {
                    // The self-signed certificate fails validation until an exception is saved for
                    // it.
                    await Assert.ThrowsAsync<HttpRequestException>(() => client.GetTimelinesAsync(null, false, null, null, None));
                }

                // The exception is keyed by the certificate's SHA-1 thumbprint.
                await _container.Resolve<ISslCertificateExceptionDatabase>().SaveAsync(new SslCertificateException(certificate.GetCertHashString(), null, DateTime.UtcNow), None);
                using (var client = factory.CreateHttpClient(url, NoCredentials.Value, new KeyValuePair<string, string>[0]))
                {
                    Assert.Empty((await client.GetTimelinesAsync(null, false, null, null, None)).Resource.Timelines);
                }

                await server.StopAsync();
            }
        }
    }
}
