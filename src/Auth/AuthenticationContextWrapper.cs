// SKELETON: to be written (issue 4).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal sealed class AuthenticationContextWrapper : IAuthenticationContext
    {
        public AuthenticationContextWrapper(IPublicClientApplication client) { }
        public Task<IEnumerable<IAccount>> GetAccountsAsync() => throw new NotImplementedException();
        public Task<IAuthenticationResult> AcquireTokenSilentAsync(IAccount account, string authority, CancellationToken cancel) => throw new NotImplementedException();
        public Task<IAuthenticationResult> AcquireTokenInteractiveAsync(string loginHint, string authority) => throw new NotImplementedException();
        public Task RemoveAsync(IAccount account) => throw new NotImplementedException();
    }
}
