/*
 * Groups an Azure application, a sender string and an authentication result into one mutable
 * object.
 */
using Melmeto.CloudSignatureUpdateAgent.Auth;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal class BackgroundTimerParameters
    {
        internal AzureApplication AzureApplication { get; set; }
        internal string Sender { get; set; }
        internal IAuthenticationResult AuthenticationResult { get; set; }
    }
}
