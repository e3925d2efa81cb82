using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// An <see cref="IAuthenticationContext"/> over an MSAL public client; every token is asked
    /// for <see cref="AzureApplication.AzureAdScopes"/>.
    /// </summary>
    internal sealed class AuthenticationContextWrapper : IAuthenticationContext
    {
        private readonly IPublicClientApplication _client;

        public AuthenticationContextWrapper(IPublicClientApplication client)
        {
            _client = client;
        }

        public Task<IEnumerable<IAccount>> GetAccountsAsync() => _client.GetAccountsAsync();

        public async Task<IAuthenticationResult> AcquireTokenSilentAsync(IAccount account, string authority, CancellationToken cancel)
        {
            var result = await _client.AcquireTokenSilent(AzureApplication.AzureAdScopes, account)
                .WithAuthority(authority, true)
                .ExecuteAsync(cancel)
                .ConfigureAwait(false);
            return new AuthenticationResultWrapper(result);
        }

        /// <summary>
        /// Signs in through the system browser, which needs the application's redirect URI to be
        /// a loopback address.
        /// </summary>
        public async Task<IAuthenticationResult> AcquireTokenInteractiveAsync(string loginHint, string authority)
        {
            var result = await _client.AcquireTokenInteractive(AzureApplication.AzureAdScopes)
                .WithLoginHint(loginHint)
                .WithAuthority(authority, true)
                .WithUseEmbeddedWebView(false)
                .ExecuteAsync()
                .ConfigureAwait(false);
            return new AuthenticationResultWrapper(result);
        }

        public Task RemoveAsync(IAccount account) => _client.RemoveAsync(account);
    }
}
