/*
 * Wraps MSAL's authentication result behind the agent's interface, exposing only its access token
 * and account.
 */
using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// An <see cref="IAuthenticationResult"/> over MSAL's result.
    /// </summary>
    internal sealed class AuthenticationResultWrapper : IAuthenticationResult
    {
        private readonly AuthenticationResult _result;

        /// <summary>
        /// There is no null check, so a null result fails only when a property is read.
        /// </summary>
        public AuthenticationResultWrapper(AuthenticationResult result)
        {
            _result = result;
        }

        public string AccessToken => _result.AccessToken;

        public IAccount Account => _result.Account;
    }
}
