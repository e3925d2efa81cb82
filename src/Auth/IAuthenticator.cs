using System.Threading;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Signs a sender in to an Azure application.
    /// </summary>
    internal interface IAuthenticator
    {
        /// <summary>
        /// Null when no cached account can be used without the user.
        /// </summary>
        Task<IAuthenticationResult> AuthenticateWithoutPromptAsync(AzureApplication application, string sender, CancellationToken cancel);

        /// <summary>
        /// Signs in through the browser; MSAL's exceptions reach the caller.
        /// </summary>
        Task<IAuthenticationResult> AuthenticateWithPromptAsync(AzureApplication application, string sender);

        /// <summary>
        /// Removes the result's account from the token cache.
        /// </summary>
        Task RemoveAuthenticationAsync(AzureApplication application, IAuthenticationResult result);
    }
}
