namespace Melmeto.CloudSignatureUpdateAgent
{
    using Download;
    using Logging;
    using Office;
    using Properties;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net.Mail;
    using System.Threading;
    using System.Threading.Tasks;
    using UI;

    /// <summary>
    /// One update pass: the profile addresses, their download, and for each downloaded address its
    /// signatures written and its settings applied.
    /// </summary>
    internal sealed class SignatureUpdater
    {
        private const string Class = nameof(SignatureUpdater);

        /// <summary>
        /// The wait before the next pass when no downloaded settings name an update frequency.
        /// </summary>
        private static readonly TimeSpan DefaultUpdateFrequency = TimeSpan.FromHours(1);

        private readonly ISignatureDownloader _downloader;
        private readonly IEventLog _log;
        private readonly OutlookRegistryEditor _outlookRegistry;
        private readonly IOutlookSettingsEditor _settingsEditor;
        private readonly IUserInterface _ui;
        private readonly ISignatureWriter _writer;

        public SignatureUpdater(IEventLog log, OutlookRegistryEditor outlookRegistry, ISignatureDownloader downloader, ISignatureWriter writer, IOutlookSettingsEditor settingsEditor, IUserInterface ui)
        {
            _log = log;
            _outlookRegistry = outlookRegistry;
            _downloader = downloader;
            _writer = writer;
            _settingsEditor = settingsEditor;
            _ui = ui;
        }

        /// <summary>
        /// Runs one pass and returns the wait before the next: the shortest update frequency, in
        /// minutes, of the downloaded settings. A failed pass is logged and waits the default.
        /// </summary>
        public async Task<TimeSpan> UpdateAsync(CancellationToken cancel)
        {
            _log.WriteEntry(EventId.UpdateStarting, LogLevel.Information, Resources.UpdateStarting);
            try
            {
                var stats = new Stats();
                var results = await _downloader.GetSignaturesAsync(GetProfileAddresses(), stats, cancel).ConfigureAwait(false);
                var downloaded = results.Where(a => a.Status == AddressStatus.DownloadedFromServer).ToList();

                // Nothing is cleared unless something was downloaded, so an offline pass leaves
                // the signatures as they are.
                if (downloaded.Count != 0)
                {
                    await _writer.ClearSignaturesAsync(downloaded.Any(a => a.Settings?.RemoveExistingSignatures == true), cancel).ConfigureAwait(false);
                    var restartOutlook = false;
                    foreach (var address in downloaded)
                    {
                        await _writer.WriteSignaturesAsync(address, cancel).ConfigureAwait(false);
                        // An additional mailbox's settings are not the user's own.
                        if (address.Settings != null && !address.IsAdditionalMailbox)
                        {
                            restartOutlook |= _settingsEditor.ApplySettings(address);
                        }
                    }

                    Trace.WriteLine(new { Class, Method = nameof(UpdateAsync), Downloaded = downloaded.Count, restartOutlook });
                    if (restartOutlook)
                    {
                        _ui.ShowOutlookRestartPrompt();
                    }
                }

                _log.WriteEntry(EventId.UpdateCompleted, LogLevel.Information, Resources.UpdateCompleted + Environment.NewLine + stats);
                var frequencies = downloaded.Where(a => a.Settings?.UpdateFrequency > 0).Select(a => TimeSpan.FromMinutes(a.Settings.UpdateFrequency)).ToList();
                return frequencies.Count != 0 ? frequencies.Min() : DefaultUpdateFrequency;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                _log.WriteEntry(EventId.UpdateCancelled, LogLevel.Information, Resources.UpdateCancelled);
                throw;
            }
            catch (Exception ex)
            {
                _log.WriteEntry(EventId.UpdateFailed, LogLevel.Error, ex, Resources.UpdateFailed);
                return DefaultUpdateFrequency;
            }
        }

        /// <summary>
        /// The addresses of every Outlook profile, each once; one that does not parse is logged
        /// and left out.
        /// </summary>
        private IReadOnlyCollection<ProfileAddress> GetProfileAddresses()
        {
            var addresses = new List<ProfileAddress>();
            foreach (var entry in _outlookRegistry.GetProfileAddresses(Settings.Default.IncludeAdditionalMailboxes))
            {
                try
                {
                    var address = new MailAddress(entry.Item2);
                    if (!addresses.Any(a => string.Equals(a.Address.Address, address.Address, StringComparison.OrdinalIgnoreCase)))
                    {
                        addresses.Add(new ProfileAddress(address, entry.Item1, entry.Item3));
                    }
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
                {
                    _log.WriteEntry(EventId.UnableToParseEmailAddress, LogLevel.Warning, ex, string.Format(Resources.UnableToParseEmailAddress, entry.Item2));
                }
            }

            return addresses;
        }
    }
}
