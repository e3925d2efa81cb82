using Microsoft.Identity.Client;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Creates the MSAL client of an Azure application.
    /// </summary>
    internal interface IAuthenticationClientFactory
    {
        IPublicClientApplication CreateAuthClient(AzureApplication application);
    }
}
