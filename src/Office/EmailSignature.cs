/*
 * Adapts Word's interop email-signature object to the agent's interface, reading and writing the
 * names of Word's default new-message and reply signatures straight through, with nothing cached
 * here.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class EmailSignature : IEmailSignature
    {
        private readonly Microsoft.Office.Interop.Word.EmailSignature _signature;

        public EmailSignature(Microsoft.Office.Interop.Word.EmailSignature signature)
        {
            _signature = signature;
        }

        public string NewMessageSignature
        {
            get => _signature.NewMessageSignature;
            // Each assignment goes to Word at once.
            set => _signature.NewMessageSignature = value;
        }

        public string ReplyMessageSignature
        {
            get => _signature.ReplyMessageSignature;
            set => _signature.ReplyMessageSignature = value;
        }
    }
}
