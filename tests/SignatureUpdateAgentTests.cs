/*
 * Runs the whole agent as the app wires it, using the sandboxed registry, the real file system and
 * an in-memory handler for the OpenID, geolocation and signature service hosts. It checks one full
 * pass, the stop when the agent is uninstalled, and the wait after a failed pass. Tests end the
 * agent's loop by cancelling from the time provider's OnDelay hook, so the one delay recorded is
 * the wait before the next pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Installation;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Office;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    public sealed class SignatureUpdateAgentTests
    {
        /// <summary>
        /// The uninstall entry is written only when the agent should count as installed, and
        /// RunAsync's finally block always deletes it.
        /// </summary>
        private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SignatureUpdateAgentTests";
        private const string AccountsKeyPath = OutlookSandbox.OfficeKeyPath + @"\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\";

        private readonly RecordingEventLog _log = new RecordingEventLog();
        private readonly RecordingTimeProvider _time = new RecordingTimeProvider();
        /// <summary>
        /// xUnit creates a new instance for each test, so this handler's request list only holds
        /// the current test's traffic.
        /// </summary>
        private readonly ServingHandler _handler = new ServingHandler(Serve);

        [Fact]
        public async Task OnePassWritesTheSignaturesOfAProfileAddressAndAppliesItsSettings()
        {
            using (var sandbox = new OutlookSandbox())
            {
                WriteAccount("00000001", "a@contoso.com");
                // This account's Email is not a valid address, which produces the
                // UnableToParseEmailAddress event in the expected sequence.
                WriteAccount("00000002", "not an address");
                var cancel = new CancellationTokenSource();
                // Cancelling at the first wait ends the loop after one pass, so RunAsync reports
                // Cancelled.
                _time.OnDelay = cancel.Cancel;

                var status = await RunAsync(installed: true, cancel.Token);

                Assert.Equal(SignatureUpdateAgent.CompletionStatuses.Cancelled, status);
                Assert.Contains("Kind regards", File.ReadAllText(Path.Combine(sandbox.SignaturesFolder, "Contoso.htm")));
                // The server disallows roaming signatures, so the roaming value is set to 1.
                Assert.Equal(1, new OutlookRegistryEditor(new Registry.Registry()).DisableRoamingSignatures);
                using (var word = new WordApplicationFactory(_log).CreateWordApplication())
                {
                    Assert.Equal("Contoso", word.EmailOptions.EmailSignature.NewMessageSignature);
                }

                // The server's updateFrequency of 90 becomes a 90-minute wait.
                Assert.Equal(new[] { TimeSpan.FromMinutes(90) }, _time.Delays);
                // Only event ids ordered before AcquiredSilentAuthToken are kept, so the expected
                // sequence leaves out the ids from that one on.
                Assert.Equal(
                    "AgentStarting UpdateStarting UnableToParseEmailAddress UpdateCompleted AgentStopped",
                    string.Join(" ", _log.Entries.Select(e => e.Item1).Where(e => e < EventId.AcquiredSilentAuthToken)));
                Assert.Contains("a@contoso.com: DownloadedFromServer (1 signatures)", _log.Entries.Single(e => e.Item1 == EventId.UpdateCompleted).Item3);
            }
        }

        [Fact]
        public async Task StopsWithoutAPassWhenTheAgentIsUninstalled()
        {
            // Without an uninstall entry the agent stops before any pass, so no HTTP request is
            // made.
            var status = await RunAsync(installed: false, CancellationToken.None);

            Assert.Equal(SignatureUpdateAgent.CompletionStatuses.Uninstalled, status);
            Assert.Empty(_handler.Requests);
            Assert.Equal("AgentStarting AgentStopped", string.Join(" ", _log.Entries.Select(e => e.Item1)));
        }

        [Fact]
        public async Task AFailedPassIsLoggedAndTheNextWaitsAnHour()
        {
            // Outlook is not registered, so its profiles cannot be read.
            var cancel = new CancellationTokenSource();
            // The first wait recorded after the failed pass must be one hour.
            _time.OnDelay = cancel.Cancel;

            await RunAsync(installed: true, cancel.Token);

            Assert.Single(_log.Entries, e => e.Item1 == EventId.UpdateFailed && e.Item2 == LogLevel.Error);
            Assert.Equal(new[] { TimeSpan.FromHours(1) }, _time.Delays);
        }

        private static void WriteAccount(string name, string address)
        {
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AccountsKeyPath + name))
            {
                // Email is stored as null-terminated UTF-16 binary, one of the forms the registry
                // editor test shows being read.
                key.SetValue("Email", Encoding.Unicode.GetBytes(address + "\0"), Microsoft.Win32.RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// Every host other than the OpenID and geolocation hosts, including the signature service,
        /// gets the signature answer, which has no defaultReply.
        /// </summary>
        private static HttpResponseMessage Serve(HttpRequestMessage request, string body)
        {
            string json;
            switch (request.RequestUri.Host)
            {
                case "login.microsoftonline.com":
                    json = @"{ ""tenant_region_scope"": ""EU"" }";
                    break;
                case "geo.test":
                    json = @"{ ""domain"": ""contoso.com"", ""endpoint"": ""https://signatures.test"" }";
                    break;
                default:
                    json = @"{ ""settings"": { ""defaultNew"": ""0b4f3a52-6f4e-4c1a-9d55-3f0e8a7c2b11"", ""disableSignatureSelection"": false,
                        ""updateFrequency"": 90, ""removeExistingSignatures"": false, ""allowRoamingSignatures"": false },
                      ""signatures"": [ { ""id"": ""0b4f3a52-6f4e-4c1a-9d55-3f0e8a7c2b11"", ""name"": ""Contoso"", ""readOnly"": false,
                        ""bodies"": [ { ""content"": ""<p>Kind regards</p>"", ""contentType"": ""text/html"", ""position"": ""Top"" } ], ""attachments"": [] } ] }";
                    break;
            }

            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }

        /// <summary>Joins the agent as App.MainAsync does, with the agent installed or not.</summary>
        private async Task<SignatureUpdateAgent.CompletionStatuses> RunAsync(bool installed, CancellationToken cancel)
        {
            // The finally block removes the uninstall entry even when the agent throws.
            try
            {
                if (installed)
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKeyPath))
                    {
                        key.SetValue("DisplayName", "Melmeto Cloud Signature Update Agent");
                    }
                }

                var httpClient = new HttpClient(_handler);
                var registry = new Registry.Registry();
                var outlookRegistryEditor = new OutlookRegistryEditor(registry);
                // The writer and the settings editor share one OutlookRegistryEditor, and the
                // image resizer and the downloader share one HttpClient over the recording
                // handler.
                var signatureWriter = new SignatureWriter(new FileSystem.FileSystem(), outlookRegistryEditor, new HtmlImageResizer(httpClient));
                var outlookSettings = new OutlookSettingsEditor(outlookRegistryEditor, new WordApplicationFactory(_log), new OutlookProcess());
                var signatureDownloader = Join.Downloader(httpClient, _log, _time, new TokenAuthenticator());
                var updater = new SignatureUpdater(_log, outlookRegistryEditor, signatureDownloader, signatureWriter, outlookSettings, null);
                // The installation checker reads the same Registry wrapper as the Outlook editors.
                var agent = new SignatureUpdateAgent(updater, _log, _time, new InstallationChecker(registry));
                return await agent.RunAsync(cancel).ConfigureAwait(false);
            }
            finally
            {
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, throwOnMissingSubKey: false);
            }
        }
    }
}
