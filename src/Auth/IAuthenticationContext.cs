using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// What the authenticator needs of MSAL: the cached accounts, their tokens, and sign-in.
    /// </summary>
    internal interface IAuthenticationContext
    {
        Task<IEnumerable<IAccount>> GetAccountsAsync();

        Task<IAuthenticationResult> AcquireTokenSilentAsync(IAccount account, string authority, CancellationToken cancel);

        Task<IAuthenticationResult> AcquireTokenInteractiveAsync(string loginHint, string authority);

        Task RemoveAsync(IAccount account);
    }
}
