/*
 * Finds the signature service location for an email domain by calling a geo-locate endpoint, using
 * a separate endpoint for region DE. Each answer is cached for two hours in a MemoryCache keyed by
 * the lower-cased domain. A 404 means the domain has no location, and that miss is cached too as a
 * placeholder object, so repeated misses skip the service.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class SignatureServiceLocator : ISignatureServiceLocator
    {
        readonly MemoryCache _cache;
        readonly HttpClient _client;
        readonly Uri _geoLocateBaseUri;
        readonly Uri _geoLocateBaseUriGermany;

        public SignatureServiceLocator(HttpClient client, string geoLocateUri, string geoLocateUriGermany, MemoryCache cache)
        {
            _client = client;
            _geoLocateBaseUri = HttpClientExtensions.CreateBaseUri(geoLocateUri);
            _geoLocateBaseUriGermany = HttpClientExtensions.CreateBaseUri(geoLocateUriGermany);
            _cache = cache;
        }

        async Task<Location> GetLocationAsync(string domain, string region, CancellationToken cancel)
        {
            try
            {
                // The region match ignores case, so "de" also picks the German endpoint. The
                // domain becomes the last path segment, for example ".../" + "example.com".
                Uri baseUri = String.Equals(region, "DE", StringComparison.OrdinalIgnoreCase) ? _geoLocateBaseUriGermany : _geoLocateBaseUri;
                return await _client.GetJsonAsync<Location>(new Uri(baseUri, domain), cancel).ConfigureAwait(false);
            }
            catch (HttpStatusCodeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }

        public async Task<Location> GetSignatureServiceLocationAsync(string domain, string region, CancellationToken cancel)
        {
            // Lower-casing first makes "Example.COM" and "example.com" share one cache entry and
            // one lookup.
            domain = domain.ToLowerInvariant();
            object value = _cache.Get(domain);
            if (value != null)
            {
                // The placeholder stored for a miss is not a Location, so the as-cast turns it
                // into null.
                return (value as Location);
            }
            Location location = await GetLocationAsync(domain, region, cancel).ConfigureAwait(false);

            // MemoryCache cannot hold null, so a miss stores a plain object. Add keeps an existing
            // entry if a concurrent call stored one first.
            _cache.Add(domain, location ?? new object(), new CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddHours(2)
            });

            return location;
        }
    }
}
