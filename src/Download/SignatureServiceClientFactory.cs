/*
 * Creates a SignatureServiceClient for a given service URI. Every client shares this factory's
 * single HttpClient and event log, so clients for different endpoints reuse one connection pool.
 */
using Melmeto.CloudSignatureUpdateAgent.Logging;
using System.Net.Http;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class SignatureServiceClientFactory : ISignatureServiceClientFactory
    {
        readonly HttpClient _httpClient;
        readonly IEventLog _log;

        public SignatureServiceClientFactory(HttpClient httpClient, IEventLog log)
        {
            _httpClient = httpClient;
            _log = log;
        }

        public ISignatureServiceClient CreateSignatureServiceClient(string signatureServiceUri) => new SignatureServiceClient(_httpClient, signatureServiceUri, _log);
    }
}
