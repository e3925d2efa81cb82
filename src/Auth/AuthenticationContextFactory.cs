/*
 * Creates an authentication context around an MSAL client whose user token cache is kept in an
 * ITokenStore. Before each cache access, a hook loads the stored bytes and reads them as MSAL v3,
 * falling back to ADAL v3 when JSON parsing fails. After each access, a hook writes the cache
 * back, but only when it changed. Once the hooks are in place, accounts from a store not yet
 * marked as MSAL are refreshed silently so their tokens get rewritten in MSAL form.
 */
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Microsoft.Identity.Client;
using LogLevel = Melmeto.CloudSignatureUpdateAgent.Logging.LogLevel;
using System;
using System.Threading.Tasks;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    sealed class AuthenticationContextFactory : IAuthenticationContextFactory
    {
        readonly IEventLog _log;
        readonly IAuthenticationClientFactory _clientFactory;

        public AuthenticationContextFactory(IAuthenticationClientFactory clientFactory, IEventLog log)
        {
            _clientFactory = clientFactory ?? throw new ArgumentNullException(nameof(clientFactory));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public async Task<IAuthenticationContext> CreateAuthenticationContextAsync(AzureApplication application, ITokenStore tokenCache)
        {
            IPublicClientApplication authClient = _clientFactory.CreateAuthClient(application);
            // Saving only when HasStateChanged is set keeps pure reads from rewriting the store.
            authClient.UserTokenCache.SetAfterAccess(args =>
            {
                // if the access operation resulted in a cache update
                if (args.HasStateChanged)
                {
                    byte[] serialized = args.TokenCache.SerializeMsalV3();

                    // save the cache
                    tokenCache.SaveCache(serialized);
                }
            });
            authClient.UserTokenCache.SetBeforeAccess(args =>
            {
                byte[] serialized = tokenCache.LoadCache();
                // An empty store leaves the MSAL cache empty, with nothing to deserialize.
                if (serialized.Length != 0)
                {
                    try
                    {
                        args.TokenCache.DeserializeMsalV3(serialized, false);
                    }
                    catch (MsalClientException ex) when (ex.ErrorCode == "json_parse_failed")
                    {
                        args.TokenCache.DeserializeAdalV3(serialized);
                    }
                }
            });

            // Must run after both hooks are registered, so that GetAccountsAsync sees the stored
            // accounts and any refreshed tokens are saved.
            await MigrateAdalTokensAsync(authClient, tokenCache).ConfigureAwait(false);

            return new AuthenticationContextWrapper(authClient);
        }

        async Task MigrateAdalTokensAsync(IPublicClientApplication app, ITokenStore tokenStore)
        {
            var accounts = await app.GetAccountsAsync().ConfigureAwait(false);
            // Once the store is flagged as MSAL, the per-account refresh is skipped on all later
            // calls.
            if (tokenStore.IsMsal)
            {
                return;
            }

            foreach (var account in accounts)
            {
                try
                {
                    // A silent token request per account, with authority validation on. It makes
                    // MSAL work through the cache, and any change is written back by the
                    // after-access hook in MSAL v3 form.
                    await app.AcquireTokenSilent(AzureApplication.AzureAdScopes, account)
                         .WithAuthority(app.Authority, true)
                         .ExecuteAsync()
                         .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.WriteEntry(EventId.CacheUserMigrationFailure, LogLevel.Error, ex, String.Format(Resources.CacheUserMigrationFailure, account.Username));
                }
            }
            // Set even when some accounts failed, so migration is tried only once per store.
            tokenStore.IsMsal = true;
        }
    }
}
