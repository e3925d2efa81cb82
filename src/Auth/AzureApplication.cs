using System;
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// An Azure AD application registration that the agent signs in with, and the authority that
    /// serves it.
    /// </summary>
    internal sealed class AzureApplication
    {
        public AzureApplication(Guid id, Uri redirectUri, string authority)
        {
            Id = id;
            RedirectUri = redirectUri;
            Authority = authority;
        }

        /// <summary>
        /// The delegated permissions that every token is asked for.
        /// </summary>
        public static IReadOnlyCollection<string> AzureAdScopes { get; } = new[] { "User.Read" };

        public string Authority { get; }

        public Guid Id { get; }

        public Uri RedirectUri { get; }
    }
}
