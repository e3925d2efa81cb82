/*
 * Exercises the signature downloader against an in-memory handler that answers the OpenID
 * configuration host, the geolocation hosts and the signature service. Each test first sets
 * _openId, _endpoint or _signatures to shape those answers, then calls DownloadAsync.
 * DownloadAsync builds a fresh handler and downloader, so every request goes through Serve and is
 * recorded for the Requests helper. The log, time provider and authenticator are shared within a
 * test, so tests can assert logged event ids, requested retry delays and the authorities of
 * created applications without real waiting or sign-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.Caching;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests.Download
{
    public sealed class SignatureDownloaderTests
    {
        /// <summary>
        /// One GUID serves as both the settings' defaultNew and the signature id, so the first test
        /// can check that both parse to the same value.
        /// </summary>
        private const string SignatureId = "0b4f3a52-6f4e-4c1a-9d55-3f0e8a7c2b11";

        /// <summary>
        /// The default signature service answer holds one signature with an HTML Top body, a
        /// plain-text Bottom body and one inline PNG attachment, whose decoded bytes the first test
        /// checks.
        /// </summary>
        private const string ResponseJson = @"{
  ""settings"": { ""defaultNew"": """ + SignatureId + @""", ""defaultReply"": null, ""disableSignatureSelection"": true,
    ""updateFrequency"": 90, ""removeExistingSignatures"": true, ""allowRoamingSignatures"": false },
  ""signatures"": [ { ""id"": """ + SignatureId + @""", ""name"": ""Contoso"", ""readOnly"": true,
    ""bodies"": [ { ""content"": ""<p>Kind regards</p>"", ""contentType"": ""text/html"", ""position"": ""Top"" },
                  { ""content"": ""Kind regards"", ""contentType"": ""text/plain"", ""position"": ""Bottom"" } ],
    ""attachments"": [ { ""content"": ""AQID/w=="", ""contentType"": ""image/png"", ""contentId"": ""logo"", ""name"": ""logo.png"", ""inline"": true } ] } ]
}";

        /// <summary>
        /// xUnit creates a new instance of the class for each test, so these recorders start empty
        /// in every test.
        /// </summary>
        private readonly RecordingEventLog _log = new RecordingEventLog();
        private readonly RecordingTimeProvider _time = new RecordingTimeProvider();
        private readonly TokenAuthenticator _authenticator = new TokenAuthenticator();
        /// <summary>
        /// DownloadAsync replaces this handler on every call, so Requests only sees traffic from
        /// the latest download in a test.
        /// </summary>
        private ServingHandler _handler;
        /// <summary>
        /// Serve answers the OpenID host with this JSON, with 400 instead of 200 when the text
        /// contains "error".
        /// </summary>
        private string _openId = @"{ ""tenant_region_scope"": ""EU"" }";
        /// <summary>
        /// This endpoint goes into the geolocation answer; null makes the geolocation host answer
        /// 404 instead.
        /// </summary>
        private string _endpoint = "https://signatures.test/eu";
        /// <summary>
        /// This is a factory, so each request to the signature host gets a new response message;
        /// the retry test relies on that for its three attempts.
        /// </summary>
        private Func<HttpResponseMessage> _signatures = () => Json(HttpStatusCode.OK, ResponseJson);

        [Fact]
        public async Task DownloadsSignaturesAndSettingsOfEachAddress()
        {
            var stats = new Stats();
            // Both addresses share the contoso.com domain, which the single geolocation request
            // below depends on.
            var addresses = await DownloadAsync(stats, "a@contoso.com", "b@contoso.com");

            Assert.All(addresses, a => Assert.Equal(AddressStatus.DownloadedFromServer, a.Status));
            Assert.Equal("a@contoso.com: DownloadedFromServer (1 signatures)", stats.ToString().Split('\r', '\n')[0]);
            var settings = addresses.First().Settings;
            Assert.Equal(Guid.Parse(SignatureId), settings.DefaultNew);
            Assert.Null(settings.DefaultReply);
            Assert.True(settings.DisableSignatureSelection && settings.RemoveExistingSignatures && !settings.AllowRoamingSignatures);
            Assert.Equal(90, settings.UpdateFrequency);
            var signature = Assert.Single(addresses.Last().Signatures);
            Assert.Equal(Guid.Parse(SignatureId), signature.Id);
            Assert.Equal("Contoso", signature.Name);
            Assert.True(signature.ReadOnly);
            Assert.Equal(
                new[] { "<p>Kind regards</p>|text/html|Top", "Kind regards|text/plain|Bottom" },
                signature.Bodies.Select(b => b.Content + "|" + b.ContentType + "|" + b.Position));
            var attachment = Assert.Single(signature.Attachments);
            Assert.Equal(new byte[] { 1, 2, 3, 255 }, attachment.Content);
            Assert.Equal("image/png|logo|logo.png|True", attachment.ContentType + "|" + attachment.ContentId + "|" + attachment.Name + "|" + attachment.Inline);

            // The geolocation service is asked once for the shared domain.
            Assert.Single(Requests("geo.test"));
            // There is one POST per address, and index 1 is the request for b.
            var posts = Requests("signatures.test");
            Assert.Equal(2, posts.Count);
            var post = posts[1];
            Assert.Equal(HttpMethod.Post, post.Item1.Method);
            Assert.Equal("https://signatures.test/eu/api/v1/signatures/get", post.Item1.RequestUri.ToString());
            // The bearer token is the one the test authenticator issued for b, so tokens are
            // requested per address, not per domain.
            Assert.Equal("Bearer token-for-b@contoso.com", post.Item1.Headers.Authorization.ToString());
            var body = JObject.Parse(post.Item2);
            Assert.Equal("b@contoso.com", (string)body["Sender"]);
            Assert.Equal(new[] { "Desktop" }, body["ClientTypes"].ToObject<string[]>());
            // The expected MAC addresses come from the provider itself, because they differ from
            // one machine to another.
            Assert.Equal(new MachineInfoProvider().GetMachineInfo().MacAddresses, body["MachineInfo"]["MacAddresses"].ToObject<string[]>());
            // A clean run logs only Information entries, with no warnings or errors.
            Assert.DoesNotContain(_log.Entries, e => e.Item2 != LogLevel.Information);
        }

        /// <summary>
        /// In the first row the OpenID lookup returns 400, so the geolocation host is never asked.
        /// In the second row geolocation returns 404 after one request. Either way both addresses
        /// end as Skipped and each logs the given event once.
        /// </summary>
        [Theory]
        [InlineData(@"{ ""error"": ""invalid_tenant"", ""error_description"": ""AADSTS90002"" }", "https://signatures.test/eu", 0, (int)EventId.UnableToLoadOpenIdConfiguration)]
        [InlineData(@"{ ""tenant_region_scope"": ""EU"" }", null, 1, (int)EventId.UnableToLocateSignatureService)]
        public async Task SkipsAddressWithoutTenantOrSignatureService(string openId, string endpoint, int geoRequests, int logged)
        {
            _openId = openId;
            _endpoint = endpoint;

            // The second address's domain differs only in case, yet the second row expects a
            // single geolocation request, so the lookup is shared case-insensitively.
            var addresses = await DownloadAsync(new Stats(), "a@contoso.com", "b@Contoso.com");

            Assert.All(addresses, a => Assert.Equal(AddressStatus.Skipped, a.Status));
            Assert.Equal(geoRequests, Requests("geo.test").Count);
            Assert.Empty(Requests("signatures.test"));
            // Two entries means one log entry per skipped address.
            Assert.Equal(2, _log.Entries.Count(e => (int)e.Item1 == logged));
        }

        /// <summary>
        /// The region from the OpenID answer selects both the geolocation host and the authority of
        /// the application that gets created: DE goes to geo.de.test with the .de authority, and EU
        /// goes to geo.test with the .com authority.
        /// </summary>
        [Theory]
        [InlineData("DE", "geo.de.test", "https://login.microsoftonline.de/common")]
        [InlineData("EU", "geo.test", "https://login.microsoftonline.com/common")]
        public async Task RegionPicksGeolocationServiceAndApplication(string region, string geoHost, string authority)
        {
            _openId = @"{ ""tenant_region_scope"": """ + region + @""" }";

            await DownloadAsync(new Stats(), "a@contoso.com");

            Assert.Single(Requests(geoHost));
            // The address's domain becomes the last path segment of the locate request.
            Assert.Equal("/locate/contoso.com", Requests(geoHost)[0].Item1.RequestUri.AbsolutePath);
            Assert.Equal(authority, Assert.Single(_authenticator.Applications).Authority);
        }

        [Fact]
        public async Task SilentSignInRetriesClientErrorsAndStopsOnCancellation()
        {
            // One client exception is queued for the test authenticator; the download still
            // succeeds after a single 5-second retry delay.
            _authenticator.Failures.Enqueue(new Microsoft.Identity.Client.MsalClientException("request_timeout"));

            Assert.Equal(AddressStatus.DownloadedFromServer, Assert.Single(await DownloadAsync(new Stats(), "a@contoso.com")).Status);
            Assert.Equal(new[] { TimeSpan.FromSeconds(5) }, _time.Delays);

            // An OperationCanceledException during sign-in is not retried. It ends the address
            // with Error status, and the exception's message appears in Stats.
            _authenticator.Failures.Enqueue(new OperationCanceledException());
            var stats = new Stats();
            await DownloadAsync(stats, "b@contoso.com");

            Assert.Equal("b@contoso.com: Error (" + new OperationCanceledException().Message + ")", stats.ToString());
        }

        [Fact]
        public async Task UnknownAddressIsLogged()
        {
            // A 404 whose JSON body has an errors array marks the address as UnknownAddress.
            _signatures = () => Json(HttpStatusCode.NotFound, @"{ ""errors"": [ ""unknown sender"" ] }");

            var address = Assert.Single(await DownloadAsync(new Stats(), "a@contoso.com"));

            Assert.Equal(AddressStatus.UnknownAddress, address.Status);
            // Signatures stays null when nothing was downloaded.
            Assert.Null(address.Signatures);
            var entry = Assert.Single(_log.Entries, e => e.Item1 == EventId.SignaturesNotFound);
            Assert.StartsWith("Download Cloud Signature(s) for a@contoso.com failed;", entry.Item3);
            // The logged message joins the status code, the reason phrase and the server's error
            // text.
            Assert.Contains("HTTP 404 Not Found: unknown sender", entry.Item3);
            // A 404 is not retried, so no delay is ever requested.
            Assert.Empty(_time.Delays);
        }

        [Fact]
        public async Task SendsNoTokenOverPlainHttp()
        {
            // A plain-HTTP endpoint still gets the download, but without an Authorization header
            // and with a Warning logged.
            _endpoint = "http://signatures.test/eu";

            var address = Assert.Single(await DownloadAsync(new Stats(), "a@contoso.com"));

            Assert.Equal(AddressStatus.DownloadedFromServer, address.Status);
            Assert.Null(Assert.Single(Requests("signatures.test")).Item1.Headers.Authorization);
            Assert.Contains(_log.Entries, e => e.Item1 == EventId.NotAuthenticatingOverPlainText && e.Item2 == LogLevel.Warning);
        }

        /// <summary>
        /// Retry-After appears as seconds or as an HTTP date, and the date row expects the same 120
        /// s as the seconds row. A 502 without the header waits 600 s, and a 400 is not retried at
        /// all. Three attempts give two delays and two retry log entries.
        /// </summary>
        [Theory]
        [InlineData(503, "120", 3, 120)]
        [InlineData(503, "Thu, 01 Jan 2026 00:02:00 GMT", 3, 120)]
        [InlineData(500, "30", 3, 30)]
        [InlineData(502, null, 3, 600)]
        [InlineData(400, null, 1, 0)]
        public async Task RetriesFailedDownloadsUpToThreeAttempts(int status, string retryAfter, int attempts, int delaySeconds)
        {
            _signatures = () =>
            {
                var response = new HttpResponseMessage((HttpStatusCode)status);
                if (retryAfter != null)
                {
                    // TryAddWithoutValidation passes the raw header text, number or date, to the
                    // downloader unchanged.
                    response.Headers.TryAddWithoutValidation("Retry-After", retryAfter);
                }

                return response;
            };
            var stats = new Stats();

            var address = Assert.Single(await DownloadAsync(stats, "a@contoso.com"));

            Assert.Equal(AddressStatus.Error, address.Status);
            Assert.Contains("a@contoso.com: Error (HTTP " + status, stats.ToString());
            Assert.Equal(attempts, Requests("signatures.test").Count);
            // All delays between attempts are equal; with one attempt the expected sequence is
            // empty.
            Assert.Equal(Enumerable.Repeat(TimeSpan.FromSeconds(delaySeconds), attempts - 1), _time.Delays);
            Assert.Equal(attempts - 1, _log.Entries.Count(e => e.Item1 == EventId.GetSignaturesDownloadRetrying));
        }

        private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
            new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

        /// <summary>
        /// Serve routes by host. The OpenID path must name the tenant domain in lower case, even
        /// for the mixed-case address. The signature host defers to _signatures, and every other
        /// host, including both geolocation hosts, gets the domain-to-endpoint answer or a 404 when
        /// _endpoint is null.
        /// </summary>
        private HttpResponseMessage Serve(HttpRequestMessage request, string body)
        {
            switch (request.RequestUri.Host)
            {
                case "login.microsoftonline.com":
                    Assert.Equal("/contoso.com/.well-known/openid-configuration", request.RequestUri.AbsolutePath.ToLowerInvariant());
                    return Json(_openId.Contains("error") ? HttpStatusCode.BadRequest : HttpStatusCode.OK, _openId);
                case "signatures.test":
                    return _signatures();
                default:
                    return _endpoint == null
                        ? Json(HttpStatusCode.NotFound, "{}")
                        : Json(HttpStatusCode.OK, @"{ ""domain"": ""contoso.com"", ""endpoint"": """ + _endpoint + @""" }");
            }
        }

        /// <summary>
        /// Item2 of each recorded request is its body text, which the first test parses as JSON.
        /// </summary>
        private List<Tuple<HttpRequestMessage, string>> Requests(string host) =>
            _handler.Requests.Where(r => r.Item1.RequestUri.Host == host).ToList();

        /// <summary>
        /// Each address becomes a ProfileAddress in profile "Outlook" with the third argument
        /// false. The downloader is created through Join.Downloader with this test's log, clock and
        /// authenticator.
        /// </summary>
        private Task<IReadOnlyCollection<ProfileAddress>> DownloadAsync(Stats stats, params string[] addresses)
        {
            _handler = new ServingHandler(Serve);
            var downloader = Join.Downloader(new HttpClient(_handler), _log, _time, _authenticator);
            return downloader.GetSignaturesAsync(addresses.Select(a => new ProfileAddress(new MailAddress(a), "Outlook", false)), stats, CancellationToken.None);
        }
    }
}
