// SKELETON: to be written (issue 4).
using System;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal sealed class AzureActiveDirectoryAuthenticator : IAuthenticator
    {
        public AzureActiveDirectoryAuthenticator(IAuthenticationContextFactory contextFactory, IOpenIdConfigurationLoader openIdLoader, IEventLog log, ITokenStore tokenStore) { }
        public Task<IAuthenticationResult> AuthenticateWithoutPromptAsync(AzureApplication application, string sender, CancellationToken cancel) => throw new NotImplementedException();
        public Task<IAuthenticationResult> AuthenticateWithPromptAsync(AzureApplication application, string sender) => throw new NotImplementedException();
        public Task RemoveAuthenticationAsync(AzureApplication application, IAuthenticationResult result) => throw new NotImplementedException();
    }
}
