using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Loads a domain's OpenID discovery document, which names its tenant and region.
    /// </summary>
    internal interface IOpenIdConfigurationLoader
    {
        Task<OpenIdConfiguration> LoadOpenIdConfigurationAsync(string domain, CancellationToken cancel);
    }
}
