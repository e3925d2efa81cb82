/*
 * Downloads signatures and settings for profile addresses one at a time and records a status for
 * each. For every address it reads the tenant region from the OpenID discovery document, finds the
 * signature service endpoint, and then works through sign-in steps: a silent token, a background
 * sign-in while the sign-in window is open, another silent attempt, and finally an interactive
 * prompt. Each step that gets a token downloads under a retry policy, and only a 403 moves the
 * flow on to the next step. The public loop catches exceptions per address, so later addresses are
 * still processed after a failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Auth;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;
using Melmeto.CloudSignatureUpdateAgent.Time;
using Melmeto.CloudSignatureUpdateAgent.UI;
using Microsoft.Identity.Client;
using LogLevel = Melmeto.CloudSignatureUpdateAgent.Logging.LogLevel;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class SignatureDownloader : ISignatureDownloader
    {
        private readonly IApplicationPicker _applicationPicker;
        private readonly IAuthenticator _authenticator;
        private readonly ISignatureServiceClientFactory _clientFactory;
        private readonly IEventLog _log;
        private readonly IMachineInfoProvider _machineInfoProvider;
        private readonly IOpenIdConfigurationLoader _openIdLoader;
        private readonly ISignatureServiceLocator _signatureServiceLocator;
        /// <summary>
        /// Governs only the silent-auth retries; the prompt and download paths build their own
        /// private strategies on each call.
        /// </summary>
        private readonly IRetryStrategy _silentAuthRetryStrategy;
        private readonly ITimeProvider _time;
        private readonly IUserInterface _ui;
        /// <summary>
        /// Runs only while the sign-in window call is in progress; its AuthenticationResult is read
        /// after Stop.
        /// </summary>
        private readonly IBackgroundSignin _backgroundSignin;

        public SignatureDownloader(
            IEventLog log,
            IOpenIdConfigurationLoader openIdLoader,
            ISignatureServiceLocator signatureServiceLocator,
            IApplicationPicker applicationPicker,
            IUserInterface ui,
            IAuthenticator authenticator,
            ISignatureServiceClientFactory clientFactory,
            IMachineInfoProvider machineInfoProvider,
            ITimeProvider time,
            IRetryStrategy silentAuthRetryStrategy,
            IBackgroundSignin backgroundSignin)
        {
            _log = log;
            _openIdLoader = openIdLoader;
            _signatureServiceLocator = signatureServiceLocator;
            _applicationPicker = applicationPicker;
            _ui = ui;
            _authenticator = authenticator;
            _clientFactory = clientFactory;
            _machineInfoProvider = machineInfoProvider;
            _time = time;
            _silentAuthRetryStrategy = silentAuthRetryStrategy;
            _backgroundSignin = backgroundSignin;
        }

        /// <summary>
        /// Copies settings and signatures onto the address and passes the status through unchanged;
        /// a null response, as with UnknownAddress, sets both to null.
        /// </summary>
        private static AddressStatus CreateResult(ProfileAddress address, Tuple<AddressStatus, SignatureResponse> downloadResult)
        {
            var status = downloadResult.Item1;
            var result = downloadResult.Item2;
            address.Settings = result?.Settings;
            address.Signatures = result?.Signatures;
            return status;
        }

        /// <summary>
        /// Any HttpRequestException counts as a network failure, except one whose inner
        /// WebException carries a 401 response, which must lead to a manual sign-in instead; every
        /// other exception type gives false.
        /// </summary>
        private static bool IsNetworkUnavailable(Exception ex)
        {
            if (ex is HttpRequestException)
            {
                var webEx = ex.InnerException as WebException;
                var response = webEx?.Response as HttpWebResponse;
                if (response?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Trace.WriteLine("HttpRequestException is Unauthorized. Will prompt for manual sign-in.");
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Prompts, then downloads, and reruns the whole prompt as long as AuthRetryStrategy
        /// accepts the failure. authPromptShown becomes true once the prompt returns or throws a
        /// non-network error; only if it is still false does the user see the check-network message
        /// before the rethrow.
        /// </summary>
        private async Task<Tuple<AddressStatus, SignatureResponse>> AuthAndDownloadWithRetriesAsync(ISignatureServiceClient client, SignatureRequest request, AzureApplication azureApplication, CancellationToken cancel)
        {
            var authPromptShown = false;
            try
            {
                // The lambda is rerun in full on each retry, so every retry shows a fresh prompt.
                var policy = new RetryPolicy(new AuthRetryStrategy(), _time);
                return await policy.RetryAsync(async () =>
                    {
                        IAuthenticationResult authResult;
                        try 
                        {
                            Trace.TraceInformation("Prompting for auth for {0}.", request.Sender);
                            authResult = await AuthWithPromptAsync(request.Sender, azureApplication).ConfigureAwait(false);

                            authPromptShown = true;
                        }
                        catch (Exception ex) when (!IsNetworkUnavailable(ex))
                        {
                            // The filter runs before unwinding: a network failure skips this
                            // block, the flag stays false, and the outer handler shows the network
                            // message.
                            authPromptShown = true;
                            throw;
                        }

                        // Null means the user cancelled or the service sent the access_denied
                        // "Unknown error"; this becomes Postponed with no download and no retry.
                        if (authResult == null)
                        {
                            return Tuple.Create(AddressStatus.Postponed, (SignatureResponse)null);
                        }

                        Trace.TraceInformation("Prompted auth succeeded for {0}.", request.Sender);
                        // A 403 from this download is the one failure that AuthRetryStrategy
                        // retries, which reruns the prompt.
                        return await DownloadWithRetriesAsync(client, request, authResult, azureApplication, cancel).ConfigureAwait(false);
                    },
                    (exception, delay, attempt) =>
                    {
                        // The trace gets the whole exception, while the event log entry gets only
                        // its message.
                        Trace.TraceWarning(Resources.GetSignaturesAuthRetrying, request.Sender, attempt, delay, exception);
                        var message = string.Format(Resources.GetSignaturesAuthRetrying, request.Sender, attempt, delay, exception.Message);
                        _log.WriteEntry(EventId.GetSignaturesAuthRetrying, LogLevel.Information, message);
                    },
                    cancel).ConfigureAwait(false);
            }
            catch (Exception ex) when (!authPromptShown)
            {
                // Reached only when the failure happened before any prompt counted as shown, such
                // as a network error thrown by the prompt call; the exception still reaches the
                // per-address loop.
                _ui.ShowMessageBox(string.Format(Properties.UI.UnableToSignInCheckNetwork, ex.Message.Trim()));
                throw;
            }
        }

        /// <summary>
        /// Returns null when silent sign-in cannot succeed, so the caller falls back to prompting;
        /// network failures and cancellation propagate as exceptions, and the errors that the
        /// strategy retries propagate to the policy until its last attempt.
        /// </summary>
        private Task<IAuthenticationResult> AuthWithoutPromptAsync(string sender, AzureApplication azureApp, CancellationToken cancel)
        {
            var policy = new RetryPolicy(_silentAuthRetryStrategy, _time);
            // Counts failures seen by the filter, so the filter can ask the strategy whether this
            // failure will be retried.
            var attempt = 0;
            return policy.RetryAsync(async () =>
            {
                try
                {
                    return await _authenticator.AuthenticateWithoutPromptAsync(azureApp, sender, cancel).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsNetworkUnavailable(ex) || ex is OperationCanceledException || _silentAuthRetryStrategy.TryGetRetryDelay(++attempt, ex, out _))
                {
                    // The short-circuit order means ++attempt only advances for errors that are
                    // neither network failures nor cancellation. With SilentAuthRetryStrategy(3,
                    // d), an MsalClientException on failures 1 and 2 is rethrown for the policy to
                    // retry; on failure 3, 3 < 3 is false and the call returns null.
                    throw;
                }
                catch
                {
                    return null;
                }
            },
            (exception, delay, attempt) =>
            {
                // Retries on this path are traced only and never written to the event log.
                Trace.TraceInformation(Resources.GetSignaturesSilentAuthRetrying, sender, attempt, delay, exception);
            },
            cancel);
        }

        /// <summary>
        /// Turns user cancellation and the exact access_denied "Unknown error" response into null,
        /// which callers treat as a postponement; other exceptions propagate. No cancellation token
        /// reaches the prompt.
        /// </summary>
        private async Task<IAuthenticationResult> AuthWithPromptAsync(string sender, AzureApplication azureApp)
        {
            try
            {
                return await _authenticator.AuthenticateWithPromptAsync(azureApp, sender).ConfigureAwait(false);
            }
            catch (MsalClientException e) when (e.ErrorCode == "authentication_canceled")
            {
                return null;
            }
            catch (MsalServiceException e) when (e.ErrorCode == "access_denied" && e.Message == "Unknown error")
            {
                return null;
            }
        }

        /// <summary>
        /// A new DownloadRetryStrategy on each call means its attempt limit counts per download. A
        /// 404 is a final UnknownAddress value rather than an error, and that strategy never
        /// retries a 403, so a 403 leaves this method.
        /// </summary>
        private Task<Tuple<AddressStatus, SignatureResponse>> DownloadWithRetriesAsync(ISignatureServiceClient client, SignatureRequest request, IAuthenticationResult authResult, AzureApplication application, CancellationToken cancel)
        {
            var policy = new RetryPolicy(new DownloadRetryStrategy(_time), _time);
            return policy.RetryAsync(async () =>
            {
                try
                {
                    Trace.TraceInformation("Downloading signatures for {0}.", request.Sender);
                    var result = await client.GetSignaturesAsync(request, authResult.AccessToken, cancel).ConfigureAwait(false);
                    return Tuple.Create(AddressStatus.DownloadedFromServer, result);
                }
                catch (HttpStatusCodeException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    Trace.TraceInformation("Downloading signatures failed for {0}. The signature service could not find the tenant.", request.Sender);
                    _log.WriteEntry(EventId.SignaturesNotFound, LogLevel.Information, ex, string.Format(Resources.SignaturesNotFound, request.Sender));
                    // Returned as a value, so the policy stops here and CreateResult later clears
                    // the address's settings and signatures.
                    return Tuple.Create(AddressStatus.UnknownAddress, (SignatureResponse)null);
                }
                catch (HttpStatusCodeException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
                {
                    Trace.TraceInformation("Downloading signatures failed for {0}. The authentication token provided was not for the correct tenant.", request.Sender);
                    // Drops the rejected token from the authenticator before the 403 propagates to
                    // FetchSignaturesAsync or AuthRetryStrategy.
                    await _authenticator.RemoveAuthenticationAsync(application, authResult).ConfigureAwait(false);
                    throw;
                }
            },
            (exception, delay, attempt) =>
            {
                Trace.TraceWarning(Resources.GetSignaturesDownloadRetrying, request.Sender, attempt, delay, exception);
                var message = string.Format(Resources.GetSignaturesDownloadRetrying, request.Sender, attempt, delay, exception.Message);
                _log.WriteEntry(EventId.GetSignaturesDownloadRetrying, LogLevel.Information, message);
            },
            cancel);
        }

        /// <summary>
        /// Yields the discovery document's tenant_region_scope, or null, after logging, when no
        /// document came back (with an empty reason) or it reports an error. A null or empty region
        /// makes the caller skip the address.
        /// </summary>
        private async Task<string> GetRegionAsync(string domain, CancellationToken cancel)
        {
            var openIdConfiguration = await _openIdLoader.LoadOpenIdConfigurationAsync(domain, cancel).ConfigureAwait(false);
            if (openIdConfiguration == null)
            {
                _log.WriteEntry(EventId.UnableToLoadOpenIdConfiguration, LogLevel.Information, string.Format(Resources.UnableToLoadOpenIdConfiguration, domain, string.Empty));
                return null;
            }

            if (openIdConfiguration.IsError)
            {
                _log.WriteEntry(EventId.UnableToLoadOpenIdConfiguration, LogLevel.Information, string.Format(Resources.UnableToLoadOpenIdConfiguration, domain, openIdConfiguration.Error));
                return null;
            }

            return openIdConfiguration.TenantRegionScope;
        }

        /// <summary>
        /// Each sign-in step that obtains a token downloads at once. Any status other than
        /// Forbidden, UnknownAddress included, ends the method; only Forbidden moves on to the next
        /// step.
        /// </summary>
        private async Task<AddressStatus> GetSignaturesAsync(ProfileAddress profileAddress, CancellationToken cancel)
        {
            var address = profileAddress.Address;
            var sender = address.Address;
            var domain = address.Host;
            var region = await GetRegionAsync(domain, cancel).ConfigureAwait(false);
            if (string.IsNullOrEmpty(region))
            {
                Trace.TraceInformation("Skipping signature download for {0} because no Office365 tenancy was found for the account.", address);
                return AddressStatus.Skipped;
            }

            var location = await GetSignatureServiceLocationAsync(domain, region, cancel).ConfigureAwait(false);
            if (string.IsNullOrEmpty(location))
            {
                Trace.TraceInformation("Skipping signature download for {0} because no signature service was found for the account.", address);
                return AddressStatus.Skipped;
            }

            var client = _clientFactory.CreateSignatureServiceClient(location);
            var azureApplication = _applicationPicker.GetApplication(region);
            // The same request object is reused by every download attempt below.
            var request = new SignatureRequest(address.Address, _machineInfoProvider.GetMachineInfo(), new Dictionary<string, string>());

            // Try to get signatures without prompting the user.
            var authResult = await AuthWithoutPromptAsync(sender, azureApplication, cancel).ConfigureAwait(false);
            if (authResult != null)
            {
                Trace.TraceInformation("Silent auth succeeded for {0}.", address);
                // FetchSignaturesAsync reports a 403 as Forbidden instead of throwing, so the flow
                // can continue to the sign-in window.
                var status = await FetchSignaturesAsync(profileAddress, client, request, authResult, azureApplication, cancel).ConfigureAwait(false);
                if (status != AddressStatus.Forbidden)
                {
                    return status;
                }
            }

            // Silent auth failed or we don't have an access token for the correct tenant, so prompt the user to sign-in.
            Trace.TraceInformation("Silent auth failed for {0}. The user must be prompted.", address);

            bool signInChosen;
            try
            {
                // The finally block calls Stop even if the window throws, so the background
                // sign-in never outlives the window.
                _backgroundSignin.Start(azureApplication, sender);

                signInChosen = _ui.ShowSignInWindow(sender);
            }
            finally
            {
                _backgroundSignin.Stop();
            }

            // Checked whatever the user chose in the window, so a token gained in the background
            // still downloads even if they postponed.
            if (_backgroundSignin.AuthenticationResult != null)
            {
                var originalStatus = await FetchSignaturesAsync(profileAddress, client, request, _backgroundSignin.AuthenticationResult, azureApplication, cancel).ConfigureAwait(false);
                if (originalStatus != AddressStatus.Forbidden)
                {
                    return originalStatus;
                }
            }

            // Reached when no background token arrived or the download with it came back
            // Forbidden.
            if (!signInChosen)
            {
                Trace.TraceInformation("Prompted auth failed for {0}. The user postponed.", address);
                LogPostponed(sender);
                return AddressStatus.Postponed;
            }

            // Prompting the user for sign-in could have produced a valid token, so try silently again.
            authResult = await AuthWithoutPromptAsync(sender, azureApplication, cancel).ConfigureAwait(false);
            if (authResult != null)
            {
                Trace.TraceInformation("Silent auth succeeded for {0} following sign-in click.", address);
                var status = await FetchSignaturesAsync(profileAddress, client, request, authResult, azureApplication, cancel).ConfigureAwait(false);
                if (status != AddressStatus.Forbidden)
                {
                    return status;
                }
            }

            Trace.TraceInformation("Silent auth failed for {0} following sign-in click. The user must be prompted.", address);
            // The final step; it can throw after showing the network message, and the per-address
            // loop records that as Error.
            var result = await AuthAndDownloadWithRetriesAsync(client, request, azureApplication, cancel).ConfigureAwait(false);
            if (result.Item1 == AddressStatus.Postponed)
            {
                Trace.TraceInformation("Prompted auth failed for {0}. The user postponed by closing the login prompt.", address);
                LogPostponed(sender);
                return AddressStatus.Postponed;
            }

            // Shown for any non-Postponed result from the prompt path, including UnknownAddress.
            _ui.ShowSignedInWindow();
            return CreateResult(profileAddress, result);
        }
        
        /// <summary>
        /// Runs a download and turns a 403 into the Forbidden status rather than an exception,
        /// removing the token for this authResult; other exceptions propagate. On success the
        /// address's settings and signatures are set through CreateResult.
        /// </summary>
        private async Task<AddressStatus> FetchSignaturesAsync(ProfileAddress profileAddress, ISignatureServiceClient serviceClient, SignatureRequest request, IAuthenticationResult authResult, AzureApplication application, CancellationToken cancel)
        {
            AddressStatus status;
            try
            {
                // If we were able to successfully authenticate, attempt to fetch signatures from the service.
                var downloadResult = await DownloadWithRetriesAsync(serviceClient, request, authResult, application, cancel).ConfigureAwait(false);
                status = CreateResult(profileAddress, downloadResult);
            }
            catch (HttpStatusCodeException ex) when (ex.StatusCode == HttpStatusCode.Forbidden)
            {
                await _authenticator.RemoveAuthenticationAsync(application, authResult).ConfigureAwait(false);
                status = AddressStatus.Forbidden;
            }
            return status;
        }

        /// <summary>
        /// Yields the locator's endpoint, or null, after logging, when there is no location or its
        /// endpoint is null or empty.
        /// </summary>
        private async Task<string> GetSignatureServiceLocationAsync(string domain, string region, CancellationToken cancel)
        {
            var location = await _signatureServiceLocator.GetSignatureServiceLocationAsync(domain, region, cancel).ConfigureAwait(false);
            var endpoint = location?.Endpoint;
            if (!string.IsNullOrEmpty(endpoint))
            {
                return endpoint;
            }

            _log.WriteEntry(EventId.UnableToLocateSignatureService, LogLevel.Information, string.Format(Resources.UnableToLocateSignatureService, domain));
            return null;
        }

        private void LogPostponed(string sender)
        {
            _log.WriteEntry(EventId.SignatureUpdatePostponed, LogLevel.Information, string.Format(Resources.SignatureUpdatePostponed, sender));
        }

        /// <summary>
        /// Addresses are awaited one after another, so prompts for different accounts cannot
        /// overlap. The same ProfileAddress objects are returned with Status set, and any
        /// exception, cancellation included, becomes Error for that address while the loop goes on.
        /// </summary>
        public async Task<IReadOnlyCollection<ProfileAddress>> GetSignaturesAsync(IEnumerable<ProfileAddress> addresses, IStats stats, CancellationToken cancel)
        {
            var results = new List<ProfileAddress>();
            foreach (var address in addresses)
            {
                AddressStatus status;
                try
                {
                    Trace.TraceInformation("Downloading signatures for {0}", address.Address);
                    status = await GetSignaturesAsync(address, cancel).ConfigureAwait(false);
                    switch (status)
                    {
                        case AddressStatus.DownloadedFromServer:
                            Trace.TraceInformation("Downloading signatures for {0} succeeded, with {1} signatures downloaded.", address.Address, address.Signatures.Count);
                            stats.SetDownloadedCount(address.Address, address.Signatures.Count);
                            break;

                        case AddressStatus.Skipped:
                            Trace.TraceInformation("Downloading signatures for {0} was skipped.", address.Address);
                            break;

                        case AddressStatus.Postponed:
                            Trace.TraceInformation("Downloading signatures for {0} was postponed.", address.Address);
                            break;

                        // Covers UnknownAddress, which comes from a 404 from the signature
                        // service.
                        default:
                            Trace.TraceInformation("Downloading signatures for {0} completed with status {1}.", address.Address, status);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Trace.TraceError("Downloading signatures for {0} failed. {1}", address.Address, ex);
                    stats.SetError(address.Address, ex);
                    status = AddressStatus.Error;
                }

                // Runs for every address, after either the switch or the catch.
                stats.SetStatus(address.Address, status);
                address.Status = status;
                results.Add(address);
            }
            return results;
        }

        /// <summary>
        /// Approves an immediate retry, with zero delay, only for a 403 HttpStatusCodeException,
        /// whatever the attempt number; every other exception stops the prompt policy.
        /// </summary>
        private sealed class AuthRetryStrategy : IRetryStrategy
        {
            public bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay)
            {
                var httpEx = exception as HttpStatusCodeException;
                if (httpEx?.StatusCode == HttpStatusCode.Forbidden)
                {
                    delay = TimeSpan.Zero;
                    return true;
                }

                delay = default(TimeSpan);
                return false;
            }
        }

        private sealed class DownloadRetryStrategy : IRetryStrategy
        {
            private const int MaxRetries = 3;

            private static readonly TimeSpan DefaultRetryDelay = TimeSpan.FromMinutes(10);

            private readonly ITimeProvider _time;

            public DownloadRetryStrategy(ITimeProvider time)
            {
                _time = time;
            }

            /// <summary>
            /// Checks run in this order: attempt limit, 403, Retry-After, other 4xx, transport
            /// errors. Attempt 1 with an HttpServiceUnavailableException carrying Retry-After of 30
            /// s waits 30 s; a Retry-After date 2 minutes after _time.UtcNow waits 2 minutes; a
            /// past date waits zero. A plain HttpRequestException or TimeoutException waits 10
            /// minutes, and any attempt of 3 or more stops.
            /// </summary>
            public bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay)
            {
                if (attempt >= MaxRetries)
                {
                    delay = default(TimeSpan);
                    return false;
                }

                if (exception is HttpStatusCodeException httpEx)
                {
                    if (httpEx.StatusCode == HttpStatusCode.Forbidden)
                    {
                        delay = default(TimeSpan);
                        return false;
                    }

                    if (httpEx is HttpServiceUnavailableException httpUnavailableEx)
                    {
                        // A delta takes precedence over a date, and a negative value is clamped to
                        // zero.
                        if (httpUnavailableEx.RetryAfter?.Delta.HasValue == true)
                        {
                            delay = httpUnavailableEx.RetryAfter.Delta.Value;
                            if (delay < TimeSpan.Zero)
                            {
                                delay = TimeSpan.Zero;
                            }
                            return true;
                        }

                        if (httpUnavailableEx.RetryAfter?.Date.HasValue == true)
                        {
                            delay = httpUnavailableEx.RetryAfter.Date.Value - _time.UtcNow;
                            if (delay < TimeSpan.Zero)
                            {
                                delay = TimeSpan.Zero;
                            }
                            return true;
                        }
                    }

                    var statusCode = httpEx.StatusCode;
                    // Codes 400 to 499 are final. 5xx codes, and an
                    // HttpServiceUnavailableException without a usable Retry-After, fall through
                    // to the transport-error check below.
                    if (statusCode >= HttpStatusCode.BadRequest && statusCode < HttpStatusCode.InternalServerError)
                    {
                        delay = default(TimeSpan);
                        return false;
                    }
                }

                if (exception is HttpRequestException || exception is TimeoutException)
                {
                    delay = DefaultRetryDelay;
                    return true;
                }

                delay = default(TimeSpan);
                return false;
            }
        }

        /// <summary>
        /// Configured through its constructor, unlike the two private strategies. With maxAttempts
        /// 3 it allows retries after attempts 1 and 2; with maxAttempts 0 or 1 it never retries.
        /// </summary>
        internal sealed class SilentAuthRetryStrategy: IRetryStrategy
        {
            private readonly TimeSpan _delay;
            private readonly int _maxAttempts;

            public SilentAuthRetryStrategy(int maxAttempts, TimeSpan delay)
            {
                _maxAttempts = maxAttempts;
                _delay = delay;
            }

            public bool TryGetRetryDelay(int attempt, Exception exception, out TimeSpan delay)
            {
                // Only MsalClientException qualifies; network and other exceptions are never
                // retried by this strategy.
                if (attempt < _maxAttempts && exception is MsalClientException)
                {
                    delay = _delay;
                    return true;
                }

                delay = default(TimeSpan);
                return false;
            }
        }
    }
}
