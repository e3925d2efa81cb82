/*
 * Geo-locate result naming a domain and the signature service endpoint for it, read from JSON by
 * SignatureServiceLocator.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class Location
    {
        public Location(string domain, string endpoint)
        {
            Domain = domain;
            Endpoint = endpoint;
        }

        public string Domain { get; }

        public string Endpoint { get; }
    }
}
