using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Finds the signature service endpoint that serves a sender domain.
    /// </summary>
    internal interface ISignatureServiceLocator
    {
        Task<Location> GetSignatureServiceLocationAsync(string domain, string region, CancellationToken cancel);
    }
}
