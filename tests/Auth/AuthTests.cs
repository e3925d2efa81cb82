/*
 * Tests the sign-in pieces: silent and prompted sign-in through AzureActiveDirectoryAuthenticator,
 * the encrypted token cache file, and moving user data between folders. Each test gets its own
 * temporary folder, which Dispose deletes, and a recording event log. Tenant discovery is served a
 * fixed JSON document through an HTTP handler. FakeContext replaces the authentication client with
 * a given account list, so the tests can check which account and authority the authenticator picks
 * and what it logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Microsoft.Identity.Client;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests.Auth
{
    public sealed class AuthTests : IDisposable
    {
        /// <summary>
        /// The tenant id appears both in the served discovery document and in the fake cached
        /// accounts, so accounts in this tenant count as the same tenant as the sender.
        /// </summary>
        const string Tenant = "11111111-2222-3333-4444-555555555555";
        /// <summary>
        /// The authorization endpoint's host and tenant give the authority the theory below
        /// expects.
        /// </summary>
        const string TenantJson = "{\"authorization_endpoint\":\"https://login.example/" + Tenant + "/oauth2/authorize\",\"issuer\":\"https://sts.example/" + Tenant + "/\"}";
        /// <summary>
        /// Shared by the tests; its authority is the common endpoint, which the prompt test expects
        /// when discovery fails.
        /// </summary>
        static readonly AzureApplication App = new AzureApplication(Guid.NewGuid(), new Uri("http://localhost"), "https://login.microsoftonline.com/common");

        /// <summary>
        /// Unique for each test, because xUnit makes a new instance for each test.
        /// </summary>
        readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly RecordingEventLog _log = new RecordingEventLog();

        public void Dispose()
        {
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Every request gets a 200 response with the same body, whatever it asks for.
        /// </summary>
        static OpenIdConfigurationLoader Loader(string json) =>
            new OpenIdConfigurationLoader(new HttpClient(new ServingHandler((r, b) => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) })));

        /// <summary>
        /// Each call builds a fresh cache on the same file, so a later assertion reads what was
        /// written to disk, not state held in memory.
        /// </summary>
        ProtectedFileCache Store() => new ProtectedFileCache(fileSystem: new FileSystem.FileSystem(), protectedFilePath: UserData.GetTokenCacheFilePath(_folder), log: _log);

        [Fact]
        public async Task SilentSignInWithNoCachedAccountPromptsAndMarksStoreMsal()
        {
            var store = Store();
            // Uses the real client factory with an empty cache, so no account can be found
            // silently.
            var authenticator = new AzureActiveDirectoryAuthenticator(new AuthenticationContextFactory(new AuthenticationClientFactory(), _log), Loader(TenantJson), _log, store);

            Assert.Null(await authenticator.AuthenticateWithoutPromptAsync(App, "a@contoso.com", CancellationToken.None));
            Assert.Equal(EventId.AutoAuthenticationFailure, _log.Entries.Single().Item1);
            // Read through a fresh store, which shows the flag was written to the file by the
            // sign-in attempt.
            Assert.True(Store().IsMsal);
        }

        [Fact]
        public async Task SilentSignInOfGermanTenantUsesGermanCloudCache()
        {
            var germany = new AzureApplication(Guid.NewGuid(), new Uri("http://localhost"), "https://login.microsoftonline.de/common");
            // MSAL's own cache format: an account of the German cloud, with a valid access token
            // for the German application.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // These fields are shared by the account, refresh token and access token entries,
            // tying all three to one account, cloud, application and tenant.
            var item = $"\"home_account_id\":\"uid.{Tenant}\",\"environment\":\"login.microsoftonline.de\",\"client_id\":\"{germany.Id}\",\"realm\":\"{Tenant}\"";
            // The access token expires an hour after now, so it is still valid and can be returned
            // from the cache.
            Store().SaveCache(System.Text.Encoding.UTF8.GetBytes(
                $"{{\"Account\":{{\"a\":{{{item},\"local_account_id\":\"uid\",\"username\":\"a@contoso.de\",\"authority_type\":\"MSSTS\"}}}}," +
                $"\"RefreshToken\":{{\"r\":{{{item},\"credential_type\":\"RefreshToken\",\"secret\":\"refresh\"}}}}," +
                $"\"AccessToken\":{{\"t\":{{{item},\"credential_type\":\"AccessToken\",\"target\":\"User.Read\",\"secret\":\"german token\",\"cached_at\":\"{now}\",\"expires_on\":\"{now + 3600}\",\"extended_expires_on\":\"{now + 3600}\"}}}}}}"));
            // Discovery for this tenant names the German cloud's endpoint and region scope.
            var json = "{\"authorization_endpoint\":\"https://login.microsoftonline.de/" + Tenant + "/oauth2/authorize\",\"issuer\":\"https://sts.microsoftonline.de/" + Tenant + "/\",\"tenant_region_scope\":\"DE\"}";
            var authenticator = new AzureActiveDirectoryAuthenticator(new AuthenticationContextFactory(new AuthenticationClientFactory(), _log), Loader(json), _log, Store());

            var result = await authenticator.AuthenticateWithoutPromptAsync(germany, "a@contoso.de", CancellationToken.None);

            // Getting the cached token back shows the lookup used the German cloud entries.
            Assert.Equal("german token", result?.AccessToken);
            Assert.Equal(EventId.AcquiredSilentAuthToken, _log.Entries.Single().Item1);
        }

        [Fact]
        public void CacheIsEncryptedOnDiskAndUnreadableFileGivesEmpty()
        {
            // A missing file loads as empty without a log entry; the check at 768 confirms no
            // entry was written.
            Assert.Empty(Store().LoadCache());
            Store().SaveCache(new byte[] { 1, 2, 3 });
            var path = UserData.GetTokenCacheFilePath(_folder);
            // The bytes on disk differ from what was saved, yet loading gives back the original
            // three bytes.
            Assert.NotEqual(new byte[] { 1, 2, 3 }, File.ReadAllBytes(path));
            Assert.Equal(new byte[] { 1, 2, 3 }, Store().LoadCache());
            Assert.False(Store().IsMsal);
            // Set on one instance and read on another, so the flag is persisted.
            Store().IsMsal = true;
            Assert.True(Store().IsMsal);
            Assert.Empty(_log.Entries);

            // Two bytes that cannot be unprotected load as empty and write exactly one
            // CacheReadFailure entry.
            File.WriteAllBytes(path, new byte[] { 9, 9 });
            Assert.Empty(Store().LoadCache());
            Assert.Equal(EventId.CacheReadFailure, _log.Entries.Single().Item1);
        }

        /// <summary>
        /// Row one: the account named like the sender, differing only in case, wins over an earlier
        /// same-tenant account. Row two: with no name match, the same-tenant account is used and
        /// the log names both addresses. Row three: failed discovery gives no result and no
        /// authority. Row four: an account that needs the user gives no result.
        /// </summary>
        [Theory]
        [InlineData(TenantJson, "b@x.com|" + Tenant + ",A@Contoso.com|other", "A@Contoso.com", "https://login.example/" + Tenant, "Acquired silent access token")]
        [InlineData(TenantJson, "b@x.com|other,b@contoso.com|" + Tenant, "b@contoso.com", "https://login.example/" + Tenant, "on behalf of a@contoso.com (b@contoso.com)")]
        [InlineData("{\"error\":\"invalid_tenant\"}", "b@contoso.com|" + Tenant, null, null, null)]
        [InlineData(TenantJson, "ui@contoso.com|" + Tenant, null, null, null)]
        public async Task SilentSignInPicksSendersAccountElseSameTenant(string json, string cached, string expected, string authority, string message)
        {
            // One object serves as both the factory and the context, so it records the authority
            // used.
            var context = new FakeContext(cached);
            var result = await new AzureActiveDirectoryAuthenticator(context, Loader(json), _log, Store()).AuthenticateWithoutPromptAsync(App, "a@contoso.com", CancellationToken.None);

            Assert.Equal(expected, result?.Account.Username);
            Assert.Equal(authority, context.Authority);
            var entry = _log.Entries.Single();
            Assert.Equal(expected == null ? EventId.AutoAuthenticationFailure : EventId.AcquiredSilentAuthToken, entry.Item1);
            // Only the first line of the logged message is compared; failures end with the
            // sign-in-again text.
            Assert.EndsWith(message ?? "sign back in.", entry.Item3.Split('\r')[0]);
        }

        [Fact]
        public async Task PromptFailureIsLoggedAndRethrownUnchanged()
        {
            var context = new FakeContext("");
            // The error document makes discovery fail, so the prompt falls back to the
            // application's own authority.
            var ex = await Assert.ThrowsAsync<MsalClientException>(() => new AzureActiveDirectoryAuthenticator(context, Loader("{\"error\":\"x\"}"), _log, Store()).AuthenticateWithPromptAsync(App, "a@contoso.com"));

            // The very exception the context threw must reach the caller, not a wrapped copy.
            Assert.Same(context.Thrown, ex);
            Assert.Equal(App.Authority, context.Authority);
            Assert.StartsWith("Attempted authentication failure 'code: authentication_canceled'", _log.Entries.Single(e => e.Item1 == EventId.AuthenticationFailure).Item3);
        }

        [Fact]
        public void MigrateUserDataMovesCacheButKeepsNewerOne()
        {
            var old = Path.Combine(_folder, "old");
            var data = Path.Combine(_folder, "data");
            Directory.CreateDirectory(old);
            File.WriteAllText(UserData.GetTokenCacheFilePath(old), "older");
            // The cache file is moved, so it is present in the new folder and gone from the old
            // one.
            UserData.MigrateUserData(old, data);
            Assert.Equal("older", File.ReadAllText(UserData.GetTokenCacheFilePath(data)));
            Assert.False(File.Exists(UserData.GetTokenCacheFilePath(old)));

            File.WriteAllText(UserData.GetTokenCacheFilePath(old), "oldest");
            // When the target already holds a cache, the older source file does not overwrite it.
            // Migrating a folder onto itself also leaves the file as it is.
            UserData.MigrateUserData(old, data);
            UserData.MigrateUserData(data, data);
            Assert.Equal("older", File.ReadAllText(UserData.GetTokenCacheFilePath(data)));
        }

        /// <summary>Cached accounts given as "username|tenant,…"; "ui@…" accounts need the user.</summary>
        sealed class FakeContext : IAuthenticationContextFactory, IAuthenticationContext
        {
            readonly List<IAccount> _accounts;

            /// <summary>
            /// Each entry "name|tenant" becomes an account whose home id carries that tenant as its
            /// tenant id.
            /// </summary>
            public FakeContext(string accounts) =>
                _accounts = accounts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Split('|')).Select(a => (IAccount)new Account { Username = a[0], HomeAccountId = new AccountId("id." + a[1], "id", a[1]) }).ToList();

            public string Authority { get; private set; }

            /// <summary>
            /// One instance for the whole test, so the test can check that the same object was
            /// rethrown.
            /// </summary>
            public MsalException Thrown { get; } = new MsalClientException("authentication_canceled");

            public Task<IAuthenticationContext> CreateAuthenticationContextAsync(AzureApplication application, ITokenStore tokenCache) => Task.FromResult<IAuthenticationContext>(this);

            public Task<IEnumerable<IAccount>> GetAccountsAsync() => Task.FromResult<IEnumerable<IAccount>>(_accounts);

            public Task<IAuthenticationResult> AcquireTokenSilentAsync(IAccount account, string authority, CancellationToken cancel)
            {
                // This throws before Authority is set, which is why row four of the theory expects
                // a null authority.
                if (account.Username.StartsWith("ui@")) throw new MsalUiRequiredException("invalid_grant", "ui");
                Authority = authority;
                return Task.FromResult<IAuthenticationResult>(new Result { Account = account });
            }

            public Task<IAuthenticationResult> AcquireTokenInteractiveAsync(string loginHint, string authority)
            {
                Authority = authority;
                // The authority is recorded before the throw, so the prompt test can check which
                // authority was tried.
                throw Thrown;
            }

            /// <summary>
            /// Any call throws, which fails the test that made it.
            /// </summary>
            public Task RemoveAsync(IAccount account) => throw new NotSupportedException();
        }

        sealed class Account : IAccount
        {
            public string Username { get; set; }
            /// <summary>
            /// Every fake account reports the same environment.
            /// </summary>
            public string Environment => "login.example";
            public AccountId HomeAccountId { get; set; }
        }

        sealed class Result : IAuthenticationResult
        {
            public string AccessToken => "token";
            public IAccount Account { get; set; }
        }
    }
}
