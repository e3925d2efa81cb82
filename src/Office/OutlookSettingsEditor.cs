using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Melmeto.CloudSignatureUpdateAgent.Download;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Applies an address's downloaded settings: the default signatures through Word, the forced
    /// signatures and the roaming-signatures toggle through the registry.
    /// </summary>
    internal sealed class OutlookSettingsEditor : IOutlookSettingsEditor
    {
        private const string Class = nameof(OutlookSettingsEditor);

        private readonly IOutlookProcess _outlookProcess;
        private readonly OutlookRegistryEditor _registry;
        private readonly WordApplicationFactory _wordApplicationFactory;

        public OutlookSettingsEditor(OutlookRegistryEditor registry, WordApplicationFactory wordApplicationFactory, IOutlookProcess outlookProcess)
        {
            _registry = registry;
            _wordApplicationFactory = wordApplicationFactory;
            _outlookProcess = outlookProcess;
        }

        /// <summary>
        /// Outlook reads the registry values only when it starts, so a change while it runs asks for
        /// a restart; Word's settings take effect at once.
        /// </summary>
        public bool ApplySettings(ProfileAddress address)
        {
            var settings = address.Settings;
            var newSignature = GetSignatureName(address, settings.DefaultNew);
            var replySignature = GetSignatureName(address, settings.DefaultReply);
            var before = ReadOutlookValues();

            SetDefaultSignatures(newSignature, replySignature);

            _registry.NewSignature = settings.DisableSignatureSelection ? newSignature ?? string.Empty : null;
            _registry.ReplySignature = settings.DisableSignatureSelection ? replySignature ?? string.Empty : null;

            if (!settings.AllowRoamingSignatures)
            {
                // Only the first change is backed up, so the user's original value survives later
                // passes.
                if (_registry.DisableRoamingSignaturesBackup == null)
                {
                    _registry.DisableRoamingSignaturesBackup = _registry.DisableRoamingSignatures ?? -1;
                }

                _registry.DisableRoamingSignatures = 1;
            }
            else
            {
                var backup = _registry.DisableRoamingSignaturesBackup;
                if (backup != null)
                {
                    _registry.DisableRoamingSignatures = backup != -1 ? backup : null;
                    _registry.DisableRoamingSignaturesBackup = null;
                }
            }

            var changed = !before.Equals(ReadOutlookValues());
            var outlookProcessId = _outlookProcess.OutlookProcessId;
            Trace.WriteLine(new { Class, Method = nameof(ApplySettings), Address = address.Address.Address, newSignature, replySignature, settings.DisableSignatureSelection, settings.AllowRoamingSignatures, changed, outlookProcessId });
            return changed && outlookProcessId != null;
        }

        /// <summary>
        /// Leaves the roaming toggle to the caller, which restores it from its backup.
        /// </summary>
        public void Reset()
        {
            Trace.WriteLine(new { Class, Method = nameof(Reset) });
            _registry.NewSignature = null;
            _registry.ReplySignature = null;
            SetDefaultSignatures(null, null);
        }

        /// <summary>
        /// The name of the address's signature with the id; null where there is no id or no such
        /// signature.
        /// </summary>
        private static string GetSignatureName(ProfileAddress address, Guid? id) =>
            id == null ? null : address.Signatures?.FirstOrDefault(s => s.Id == id)?.Name;

        private Tuple<string, string, int?> ReadOutlookValues() =>
            Tuple.Create(_registry.NewSignature, _registry.ReplySignature, _registry.DisableRoamingSignatures);

        /// <summary>
        /// Sets Word's default signatures (null for none), first saving each named signature's page
        /// through Word so that its file-linked pictures are kept with it. Nothing is set where Word
        /// cannot be started.
        /// </summary>
        private void SetDefaultSignatures(string newSignature, string replySignature)
        {
            using (var word = _wordApplicationFactory.CreateWordApplication())
            {
                if (word == null)
                {
                    return;
                }

                foreach (var name in new[] { newSignature, replySignature }.Where(n => n != null).Distinct())
                {
                    using (var document = word.OpenDocument(Path.Combine(_registry.SignaturesFolderPath, name + ".htm")))
                    {
                        document.Save();
                    }
                }

                var signature = word.EmailOptions.EmailSignature;
                signature.NewMessageSignature = newSignature ?? string.Empty;
                signature.ReplyMessageSignature = replySignature ?? string.Empty;
            }
        }
    }
}
