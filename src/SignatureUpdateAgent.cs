/*
 * Drives the agent's lifetime. It logs a start entry with the assembly version, then loops while
 * the installation checker reports the agent installed: it runs one update pass, which returns the
 * wait, and then waits that long through the time provider. The loop ends in one of two ways: it
 * returns Uninstalled when the check fails, or Cancelled when cancellation of the given token
 * surfaces as an OperationCanceledException. The stop entry is written in the finally block, so it
 * is logged in both cases and also when any other exception escapes.
 */
namespace Melmeto.CloudSignatureUpdateAgent
{
    using Installation;
    using Logging;
    using Properties;
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Threading.Tasks;
    using Time;

    /// <summary>
    /// Runs an update pass, waits the update frequency, and runs again, until it is cancelled or
    /// finds the agent uninstalled.
    /// </summary>
    internal sealed class SignatureUpdateAgent
    {
        private const string Class = nameof(SignatureUpdateAgent);

        private readonly InstallationChecker _installationChecker;
        private readonly IEventLog _log;
        private readonly ITimeProvider _time;
        private readonly SignatureUpdater _updater;

        public SignatureUpdateAgent(SignatureUpdater updater, IEventLog log, ITimeProvider time, InstallationChecker installationChecker)
        {
            // Every dependency is required; a null one fails at construction rather than partway
            // through the loop.
            _updater = updater ?? throw new ArgumentNullException(nameof(updater));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _time = time ?? throw new ArgumentNullException(nameof(time));
            _installationChecker = installationChecker ?? throw new ArgumentNullException(nameof(installationChecker));
        }

        /// <summary>
        /// How the agent's loop ended.
        /// </summary>
        public enum CompletionStatuses
        {
            Cancelled,
            Uninstalled,
        }

        /// <summary>
        /// The installation is checked before every pass, so an uninstalled agent stops without
        /// touching Outlook again.
        /// </summary>
        public async Task<CompletionStatuses> RunAsync(CancellationToken cancel)
        {
            var version = typeof(SignatureUpdateAgent).Assembly.GetName().Version;
            _log.WriteEntry(EventId.AgentStarting, LogLevel.Information, string.Format(Resources.AgentStarting, version));
            try
            {
                // The check also runs before the first pass, so an agent that is already
                // uninstalled returns Uninstalled without updating anything.
                while (_installationChecker.IsInstalled)
                {
                    var nextUpdate = await _updater.UpdateAsync(cancel).ConfigureAwait(false);
                    Trace.WriteLine(new { Class, Method = nameof(RunAsync), nextUpdate });
                    // The wait is whatever the pass returned, for example the one-hour default
                    // when no downloaded settings name a frequency.
                    await _time.DelayAsync(nextUpdate, cancel).ConfigureAwait(false);
                }

                Trace.WriteLine(new { Class, Method = nameof(RunAsync), Text = "stopping", Cause = "uninstalled" });
                return CompletionStatuses.Uninstalled;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                // The filter catches cancellation only when this token was cancelled. An
                // OperationCanceledException from any other source passes on to the caller.
                return CompletionStatuses.Cancelled;
            }
            finally
            {
                // This runs on every exit path, including exceptions that are not caught here.
                _log.WriteEntry(EventId.AgentStopped, LogLevel.Information, string.Format(Resources.AgentStopped, version));
            }
        }
    }
}
