using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// A signed-in account and its access token.
    /// </summary>
    internal interface IAuthenticationResult
    {
        string AccessToken { get; }

        IAccount Account { get; }
    }
}
