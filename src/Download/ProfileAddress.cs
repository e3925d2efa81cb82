using System.Collections.Generic;
using System.Net.Mail;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// A mail address of an Outlook profile, with what was downloaded for it.
    /// </summary>
    internal sealed class ProfileAddress
    {
        public ProfileAddress(MailAddress address, string profileName, bool isAdditionalMailbox)
        {
            Address = address;
            ProfileName = profileName;
            IsAdditionalMailbox = isAdditionalMailbox;
        }

        public MailAddress Address { get; }

        /// <summary>
        /// True for a mailbox that the profile opens beside its own accounts; its settings do not
        /// change Outlook's.
        /// </summary>
        public bool IsAdditionalMailbox { get; }

        public string ProfileName { get; }

        public SignatureOutlookSettings Settings { get; set; }

        public IReadOnlyCollection<RenderedSignature> Signatures { get; set; }

        public AddressStatus Status { get; set; }
    }
}
