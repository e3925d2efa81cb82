using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Time;
using Xunit;

// The tests share one registry (Mono keeps it under ~/.mono/registry) and so run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmeto.CloudSignatureUpdateAgent.Tests
{
    /// <summary>Keeps the entries written, in order.</summary>
    internal sealed class RecordingEventLog : IEventLog
    {
        public List<Tuple<EventId, LogLevel, string>> Entries { get; } = new List<Tuple<EventId, LogLevel, string>>();

        public void WriteEntry(EventId eventId, LogLevel level, string message) => Entries.Add(Tuple.Create(eventId, level, message));

        public void WriteEntry(EventId eventId, LogLevel level, Exception ex, string message) => WriteEntry(eventId, level, message + "\r\n\r\n" + ex);
    }

    /// <summary>A clock that never waits: it records each delay asked of it.</summary>
    internal sealed class RecordingTimeProvider : ITimeProvider
    {
        public List<TimeSpan> Delays { get; } = new List<TimeSpan>();

        public DateTimeOffset UtcNow { get; set; } = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public void Delay(TimeSpan delay) => Delays.Add(delay);

        /// <summary>Runs at each asynchronous wait, before the wait checks its token.</summary>
        public Action OnDelay { get; set; }

        public Task DelayAsync(TimeSpan delay, CancellationToken cancel)
        {
            Delays.Add(delay);
            OnDelay?.Invoke();
            cancel.ThrowIfCancellationRequested();
            return Task.CompletedTask;
        }
    }

    /// <summary>Serves requests from the test's own function and keeps each request with its body.</summary>
    internal sealed class ServingHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, string, HttpResponseMessage> _serve;

        public ServingHandler(Func<HttpRequestMessage, string, HttpResponseMessage> serve)
        {
            _serve = serve;
        }

        public List<Tuple<HttpRequestMessage, string>> Requests { get; } = new List<Tuple<HttpRequestMessage, string>>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? null : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
            lock (Requests)
            {
                Requests.Add(Tuple.Create(request, body));
            }

            return _serve(request, body);
        }
    }

    /// <summary>
    /// Registers Outlook 16.0 with a signatures folder in a new temporary folder, and removes it
    /// all again, with every Office and agent key the test wrote, when disposed.
    /// </summary>
    internal sealed class OutlookSandbox : IDisposable
    {
        public const string OfficeKeyPath = @"Software\Microsoft\Office\16.0";

        public OutlookSandbox()
        {
            Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            SignaturesFolder = Path.Combine(Folder, "Signatures");
            Directory.CreateDirectory(SignaturesFolder);
            using (var key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(@"Outlook.Application\CurVer"))
            {
                key.SetValue(string.Empty, "Outlook.Application.16");
            }

            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(OfficeKeyPath + @"\Common\General"))
            {
                key.SetValue("Signatures", SignaturesFolder);
            }
        }

        /// <summary>A temporary folder of the test's, removed on dispose.</summary>
        public string Folder { get; }

        public string SignaturesFolder { get; }

        public void Dispose()
        {
            Microsoft.Win32.Registry.ClassesRoot.DeleteSubKeyTree("Outlook.Application", throwOnMissingSubKey: false);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(OfficeKeyPath, throwOnMissingSubKey: false);
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Melmeto", throwOnMissingSubKey: false);
            Directory.Delete(Folder, recursive: true);
        }
    }

    /// <summary>Joins the program's parts as App.MainAsync does.</summary>
    internal static class Join
    {
        /// <summary>The downloader over one served HttpClient; the UI and the background sign-in are never reached.</summary>
        public static SignatureDownloader Downloader(HttpClient httpClient, IEventLog log, ITimeProvider time, IAuthenticator authenticator)
        {
            var picker = new ApplicationPicker(
                new AzureApplication(Guid.NewGuid(), new Uri("https://localhost/global"), "https://login.microsoftonline.com/common"),
                new Dictionary<string, AzureApplication>(StringComparer.OrdinalIgnoreCase)
                {
                    { "DE", new AzureApplication(Guid.NewGuid(), new Uri("https://localhost/de"), "https://login.microsoftonline.de/common") },
                });
            return new SignatureDownloader(
                log,
                new OpenIdConfigurationLoader(httpClient),
                new SignatureServiceLocator(httpClient, "https://geo.test/locate", "https://geo.de.test/locate", new MemoryCache("GeoLocate")),
                picker,
                null,
                authenticator,
                new SignatureServiceClientFactory(httpClient, log),
                new MachineInfoProvider(),
                time,
                new SignatureDownloader.SilentAuthRetryStrategy(5, TimeSpan.FromSeconds(5)),
                null);
        }
    }

    /// <summary>Signs every sender in silently, with a token of its own, once the queued failures are thrown.</summary>
    internal sealed class TokenAuthenticator : IAuthenticator
    {
        public List<AzureApplication> Applications { get; } = new List<AzureApplication>();

        public Queue<Exception> Failures { get; } = new Queue<Exception>();

        public Task<IAuthenticationResult> AuthenticateWithoutPromptAsync(AzureApplication application, string sender, CancellationToken cancel)
        {
            Applications.Add(application);
            if (Failures.Count > 0)
            {
                throw Failures.Dequeue();
            }

            return Task.FromResult<IAuthenticationResult>(new Token("token-for-" + sender));
        }

        public Task<IAuthenticationResult> AuthenticateWithPromptAsync(AzureApplication application, string sender) => throw new NotSupportedException();

        public Task RemoveAuthenticationAsync(AzureApplication application, IAuthenticationResult result) => throw new NotSupportedException();
    }

    internal sealed class Token : IAuthenticationResult
    {
        public Token(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; }

        public Microsoft.Identity.Client.IAccount Account => null;
    }
}
