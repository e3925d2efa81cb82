/*
 * Applies downloaded Outlook settings with OutlookSettingsEditor inside an OutlookSandbox and
 * checks the registry values and the Word email signature defaults. It then checks that Reset,
 * followed by the cleanup's roaming restore, puts them back. ApplySettings returns whether Outlook
 * must restart. A stub decides whether Outlook appears to be running and fails the test if the
 * editor tries to close Outlook.
 */
using System;
using System.IO;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.Office;
using Xunit;

namespace Melmeto.CloudSignatureUpdateAgent.Tests.Office
{
    public sealed class OutlookSettingsEditorTests
    {
        /// <summary>
        /// The id is static so that the settings' default-new id and the signature's id are the
        /// same GUID.
        /// </summary>
        private static readonly Guid SignatureId = Guid.NewGuid();

        private static OutlookRegistryEditor NewRegistry() => new OutlookRegistryEditor(new Registry.Registry());

        private static OutlookSettingsEditor NewEditor(int? outlookProcessId) =>
            new OutlookSettingsEditor(NewRegistry(), new WordApplicationFactory(new RecordingEventLog()), new OutlookProcessStub { OutlookProcessId = outlookProcessId });

        /// <summary>
        /// The default-reply id is a fresh GUID that matches no signature, which is why the reply
        /// signature ends up empty. The 60 and the false for removing existing signatures stay
        /// fixed in every call.
        /// </summary>
        private static ProfileAddress NewAddress(bool disableSelection, bool allowRoaming) =>
            new ProfileAddress(new System.Net.Mail.MailAddress("a@example.com"), "Outlook", false)
            {
                Settings = new SignatureOutlookSettings(SignatureId, Guid.NewGuid(), disableSelection, 60, false, allowRoaming),
                Signatures = new[] { new RenderedSignature(SignatureId, "Sig A", new RenderedBody[0], new RenderedAttachment[0], true) },
            };

        /// <summary>
        /// A new Word application is created on each call, so every read sees the current email
        /// signature setting.
        /// </summary>
        private static IEmailSignature WordSignature() => new WordApplicationFactory(new RecordingEventLog()).CreateWordApplication().EmailOptions.EmailSignature;

        /// <summary>
        /// The original roaming value null is backed up as -1, while an original 0 is backed up as
        /// 0. In both rows applying with roaming disallowed sets the value to 1.
        /// </summary>
        [Theory]
        [InlineData(null, -1)]
        [InlineData(0, 0)]
        public void AppliesThenResetAndCleanupRestore(int? original, int backup)
        {
            using (var sandbox = new OutlookSandbox())
            {
                var htm = Path.Combine(sandbox.SignaturesFolder, "Sig A.htm");
                File.WriteAllText(htm, "<html>A</html>");
                var registry = NewRegistry();
                registry.DisableRoamingSignatures = original;
                var editor = NewEditor(null);

                // The stub reports no Outlook process, so no restart is requested. The second
                // apply with identical settings must keep the first backup rather than back up the
                // 1 it wrote.
                Assert.False(editor.ApplySettings(NewAddress(true, false)));
                editor.ApplySettings(NewAddress(true, false));

                Assert.Equal("<html>A</html>", File.ReadAllText(htm));
                Assert.Equal("Sig A", WordSignature().NewMessageSignature);
                Assert.Equal(string.Empty, WordSignature().ReplyMessageSignature);
                Assert.Equal("Sig A", registry.NewSignature);
                Assert.Equal(string.Empty, registry.ReplySignature);
                Assert.Equal(1, registry.DisableRoamingSignatures);
                Assert.Equal(backup, registry.DisableRoamingSignaturesBackup);

                // After Reset the lines below copy the cleanup's restore: -1 means the value had
                // been absent and is removed again, and any other backup value is written back.
                editor.Reset();
                // App.Cleanup's roaming restore.
                var roamingSignaturesBackup = registry.DisableRoamingSignaturesBackup;
                if (roamingSignaturesBackup != null)
                {
                    registry.DisableRoamingSignatures = roamingSignaturesBackup != -1 ? roamingSignaturesBackup : null;
                    registry.DisableRoamingSignaturesBackup = null;
                }

                Assert.Equal(string.Empty, WordSignature().NewMessageSignature);
                Assert.Null(registry.NewSignature);
                Assert.Null(registry.ReplySignature);
                Assert.Equal(original, registry.DisableRoamingSignatures);
                Assert.Null(registry.DisableRoamingSignaturesBackup);
            }
        }

        /// <summary>
        /// With no Outlook process ApplySettings always returns false. With a process id it returns
        /// true only when a value really changes, so repeating the same settings returns false.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData(4321)]
        public void RestartOnlyWhenAValueChangesWhileOutlookRuns(int? outlookProcessId)
        {
            using (var sandbox = new OutlookSandbox())
            {
                File.WriteAllText(Path.Combine(sandbox.SignaturesFolder, "Sig A.htm"), "<html>A</html>");
                var registry = NewRegistry();
                var editor = NewEditor(outlookProcessId);
                var running = outlookProcessId != null;

                Assert.Equal(running, editor.ApplySettings(NewAddress(true, false)));
                Assert.False(editor.ApplySettings(NewAddress(true, false)));

                // Re-enabling signature selection and allowing roaming clears the new-signature
                // default, the roaming value and its backup.
                Assert.Equal(running, editor.ApplySettings(NewAddress(false, true)));
                Assert.Null(registry.NewSignature);
                Assert.Null(registry.DisableRoamingSignatures);
                Assert.Null(registry.DisableRoamingSignaturesBackup);
                editor.Reset();
            }
        }

        private sealed class OutlookProcessStub : IOutlookProcess
        {
            public int? OutlookProcessId { get; set; }

            /// <summary>
            /// Throwing here fails the test if the editor ever tries to close Outlook.
            /// </summary>
            public void CloseOutlook() => throw new NotSupportedException();
        }
    }
}
