/*
 * Signs a sender in to an Azure application, either silently from the token cache or interactively
 * through the browser, and removes cached accounts. Each public method first resolves the sender's
 * mail domain to its OpenID configuration. It takes that tenant's authority when the configuration
 * loaded without error, and the application's authority otherwise. It then builds a fresh context
 * over the shared token store. The silent path returns null instead of throwing when no cached
 * account fits or MSAL demands interaction; the interactive path logs MSAL failures and rethrows
 * them.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Microsoft.Identity.Client;
using LogLevel = Melmeto.CloudSignatureUpdateAgent.Logging.LogLevel;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Signs senders in to Azure AD at their own tenant, found through the tenant's OpenID
    /// configuration. Each call builds its context over the token store.
    /// </summary>
    internal sealed class AzureActiveDirectoryAuthenticator : IAuthenticator
    {
        /// <summary>
        /// The class name written into each anonymous trace object.
        /// </summary>
        private const string Class = nameof(AzureActiveDirectoryAuthenticator);

        private readonly IAuthenticationContextFactory _contextFactory;
        private readonly IEventLog _log;
        private readonly IOpenIdConfigurationLoader _openIdLoader;
        private readonly ITokenStore _tokenStore;

        /// <summary>
        /// Every dependency is required, so a null one throws ArgumentNullException at construction
        /// rather than at first use.
        /// </summary>
        public AzureActiveDirectoryAuthenticator(IAuthenticationContextFactory contextFactory, IOpenIdConfigurationLoader openIdLoader, IEventLog log, ITokenStore tokenStore)
        {
            _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
            _openIdLoader = openIdLoader ?? throw new ArgumentNullException(nameof(openIdLoader));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        }

        /// <summary>
        /// Uses the sender's cached account, else any cached account of the sender's tenant.
        /// Network failures are not caught.
        /// </summary>
        public async Task<IAuthenticationResult> AuthenticateWithoutPromptAsync(AzureApplication application, string sender, CancellationToken cancel)
        {
            // A sender that MailAddress cannot parse throws here, before the cache is looked at.
            var configuration = await LoadTenantConfigurationAsync(sender, cancel).ConfigureAwait(false);
            var authority = GetAuthority(application, configuration);
            // This is null when no usable configuration loaded, which turns off the tenant
            // fallback in the account search.
            var tenantId = configuration?.TenantId?.ToString();
            var context = await _contextFactory.CreateAuthenticationContextAsync(application, _tokenStore).ConfigureAwait(false);
            // The accounts are materialized once, so both searches and the traced count see the
            // same list.
            var accounts = (await context.GetAccountsAsync().ConfigureAwait(false)).ToList();
            // An exact username match wins. Otherwise the first cached account whose home tenant
            // equals the sender's tenant is used, so a sender with no account of their own can get
            // a token through another account of the same tenant.
            var account = accounts.FirstOrDefault(a => string.Equals(a.Username, sender, StringComparison.OrdinalIgnoreCase))
                ?? accounts.FirstOrDefault(a => tenantId != null && string.Equals(a.HomeAccountId?.TenantId, tenantId, StringComparison.OrdinalIgnoreCase));
            Trace.WriteLine(new { Class, Method = nameof(AuthenticateWithoutPromptAsync), sender, authority, tenantId, Accounts = accounts.Count, Account = account?.Username });
            // This returns null rather than throwing, as the interface promises for an unusable
            // cache.
            if (account == null)
            {
                _log.WriteEntry(EventId.AutoAuthenticationFailure, LogLevel.Warning, Resources.AutoAuthenticationFailure);
                return null;
            }

            IAuthenticationResult result;
            try
            {
                // Only the interaction-required exception becomes null; any other exception from
                // the silent call reaches the caller.
                result = await context.AcquireTokenSilentAsync(account, authority, cancel).ConfigureAwait(false);
            }
            catch (MsalUiRequiredException ex)
            {
                _log.WriteEntry(EventId.AutoAuthenticationFailure, LogLevel.Warning, ex, Resources.AutoAuthenticationFailure);
                return null;
            }

            // When the token belongs to another account of the tenant, the message names both the
            // sender and that account.
            var message = string.Equals(account.Username, sender, StringComparison.OrdinalIgnoreCase)
                ? Resources.AcquiredSilentAuthToken
                : string.Format(Resources.AcquiredSilentAuthTokenOnBehalf, sender, account.Username);
            _log.WriteEntry(EventId.AcquiredSilentAuthToken, LogLevel.Information, message);
            return result;
        }

        /// <summary>
        /// MSAL's exceptions are logged and rethrown unchanged.
        /// </summary>
        public async Task<IAuthenticationResult> AuthenticateWithPromptAsync(AzureApplication application, string sender)
        {
            // There is no caller token here, so the OpenID lookup of the prompted path cannot be
            // cancelled.
            var configuration = await LoadTenantConfigurationAsync(sender, CancellationToken.None).ConfigureAwait(false);
            var authority = GetAuthority(application, configuration);
            var context = await _contextFactory.CreateAuthenticationContextAsync(application, _tokenStore).ConfigureAwait(false);
            Trace.WriteLine(new { Class, Method = nameof(AuthenticateWithPromptAsync), sender, authority });
            try
            {
                // The sender is passed as the login hint, and the authority is the tenant's when
                // one was found.
                var result = await context.AcquireTokenInteractiveAsync(sender, authority).ConfigureAwait(false);
                // The message names the signed-in username, or the sender when the result carries
                // no account.
                _log.WriteEntry(EventId.AuthenticationSuccess, LogLevel.Information, string.Format(Resources.AuthenticationSuccess, result.Account?.Username ?? sender));
                return result;
            }
            catch (MsalException ex)
            {
                // The bare throw rethrows the same exception object after logging its MSAL error
                // code.
                _log.WriteEntry(EventId.AuthenticationFailure, LogLevel.Warning, ex, string.Format(Resources.AuthenticationFailure, ex.ErrorCode));
                throw;
            }
        }

        public async Task RemoveAuthenticationAsync(AzureApplication application, IAuthenticationResult result)
        {
            var context = await _contextFactory.CreateAuthenticationContextAsync(application, _tokenStore).ConfigureAwait(false);
            // The result's account is removed from the same token store that the sign-in paths
            // read.
            Trace.WriteLine(new { Class, Method = nameof(RemoveAuthenticationAsync), Account = result.Account?.Username });
            await context.RemoveAsync(result.Account).ConfigureAwait(false);
        }

        /// <summary>
        /// The tenant's authority, or the application's when the configuration is missing or an
        /// error.
        /// </summary>
        private static string GetAuthority(AzureApplication application, OpenIdConfiguration configuration) =>
            configuration?.Authority ?? application.Authority;

        /// <summary>
        /// Null when the domain has no usable configuration.
        /// </summary>
        private async Task<OpenIdConfiguration> LoadTenantConfigurationAsync(string sender, CancellationToken cancel)
        {
            var configuration = await _openIdLoader.LoadOpenIdConfigurationAsync(new MailAddress(sender).Host, cancel).ConfigureAwait(false);
            // An error document counts as missing, so callers fall back to the application's
            // authority and get no tenant id.
            return configuration == null || configuration.IsError ? null : configuration;
        }
    }
}
