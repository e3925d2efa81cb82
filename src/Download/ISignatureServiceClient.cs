using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Downloads the signatures and settings of one sender from a signature service.
    /// </summary>
    internal interface ISignatureServiceClient
    {
        Task<SignatureResponse> GetSignaturesAsync(SignatureRequest content, string accessToken, CancellationToken cancel);
    }
}
