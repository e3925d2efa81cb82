using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Downloads the signatures and settings of the profile addresses.
    /// </summary>
    internal interface ISignatureDownloader
    {
        Task<IReadOnlyCollection<ProfileAddress>> GetSignaturesAsync(IEnumerable<ProfileAddress> addresses, IStats stats, CancellationToken cancel);
    }
}
