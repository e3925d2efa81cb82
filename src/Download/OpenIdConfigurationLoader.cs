/*
 * Fetches the OpenID discovery document for a domain through the injected HttpClient and
 * deserializes it with Json.NET into an OpenIdConfiguration.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class OpenIdConfigurationLoader : IOpenIdConfigurationLoader
    {
        private readonly HttpClient _client;

        public OpenIdConfigurationLoader(HttpClient client)
        {
            _client = client;
        }

        public async Task<OpenIdConfiguration> LoadOpenIdConfigurationAsync(string domain, CancellationToken cancel)
        {
            // The status code is not checked here, so an error response body is still
            // deserialized, and any error field it carries shows up through IsError.
            var response = await _client.GetAsync("https://login.microsoftonline.com/" + domain + "/.well-known/openid-configuration", cancel).ConfigureAwait(false);
            // A null result is logged by GetRegionAsync and makes the address be skipped.
            if (response.Content == null)
            {
                return null;
            }

            var resultAsString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            return JsonConvert.DeserializeObject<OpenIdConfiguration>(resultAsString);
        }
    }
}
