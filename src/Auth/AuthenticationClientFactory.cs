/*
 * Builds an MSAL public client application from an Azure application's id, authority and redirect
 * URI, and sends MSAL's own log output to the trace listeners.
 */
using Microsoft.Identity.Client;
using System;
using System.Diagnostics;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    sealed class AuthenticationClientFactory : IAuthenticationClientFactory
    {
        public IPublicClientApplication CreateAuthClient(AzureApplication application)
        {
            // Fails before any MSAL builder call is made.
            if (application == null)
            {
                throw new ArgumentNullException(nameof(application));
            }

            return PublicClientApplicationBuilder.Create(application.Id.ToString())
                .WithAuthority(application.Authority)
                .WithRedirectUri(application.RedirectUri.ToString())
                .WithLogging((LogLevel level, string message, bool containsPii) => Trace.WriteLine($"{level}: {message}"))
                .Build();
        }
    }
}
