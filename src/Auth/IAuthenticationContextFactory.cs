using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Creates an authentication context whose token cache lives in a token store.
    /// </summary>
    internal interface IAuthenticationContextFactory
    {
        Task<IAuthenticationContext> CreateAuthenticationContextAsync(AzureApplication application, ITokenStore tokenCache);
    }
}
