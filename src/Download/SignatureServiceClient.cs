/*
 * Posts a signature request to the service's api/v1/signatures/get endpoint and returns the parsed
 * response. Each request carries a bearer token only over HTTPS, a User-Agent naming the agent's
 * version, and a fresh activity id. That id is logged together with the sender. The static
 * constructor builds the User-Agent once per process from the assembly's version metadata.
 */
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using System;
using System.Net.Http.Headers;
using System.Reflection;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class SignatureServiceClient : ISignatureServiceClient
    {
        const string ExActivityIdHeader = "ExActivityId";
        private static readonly Assembly CurrentAssembly;
        private static readonly string CsuaVersion;
        private static readonly string UserAgentHeader;
        readonly Uri _baseUri;
        readonly HttpClient _httpClient;
        readonly IEventLog _log;

        public SignatureServiceClient(HttpClient httpClient, string baseUri, IEventLog log)
        {
            _httpClient = httpClient;
            _log = log;
            _baseUri = HttpClientExtensions.CreateBaseUri(baseUri);
        }

        public async Task<SignatureResponse> GetSignaturesAsync(SignatureRequest content, string accessToken, CancellationToken cancel)
        {
            Uri uri = new Uri(_baseUri, "api/v1/signatures/get");
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri)
            {
                Content = HttpClientExtensions.CreateJsonContent(content)
            })
            {
                if (!String.IsNullOrEmpty(accessToken))
                {
                    // Over plain HTTP the token is withheld and a warning logged, but the request
                    // is still sent without credentials.
                    if (_baseUri.Scheme == "https")
                    {
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    }
                    else
                    {
                        _log.WriteEntry(EventId.NotAuthenticatingOverPlainText, LogLevel.Warning, Resources.NotAuthenticatingOverPlainText);
                    }
                }
                request.Headers.Add("User-Agent", UserAgentHeader);
                // A new id on every call lets the log entry be matched to the request that carried
                // the same id.
                string activityId = Guid.NewGuid().ToString();
                request.Headers.Add(ExActivityIdHeader, activityId);
                _log.WriteEntry(EventId.DownloadingSignatures, LogLevel.Information, String.Format(Resources.DownloadingSignatures, content.Sender, activityId));

                return await _httpClient.SendJsonAsync<SignatureResponse>(request, cancel).ConfigureAwait(false);
            }
        }

        static SignatureServiceClient()
        {
            CurrentAssembly = typeof(SignatureServiceClient).Assembly;
            // Tries the file-version attribute first, then the file version read from the assembly
            // file, then the assembly version, and finally "0".
            CsuaVersion = CurrentAssembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? FileVersionInfo.GetVersionInfo(CurrentAssembly.Location).FileVersion ?? CurrentAssembly.GetName().Version?.ToString() ?? "0";
            UserAgentHeader = "CSUA/" + CsuaVersion + " (Windows)";
        }
    }
}
