/*
 * Wraps Word's e-mail options; each read of EmailSignature builds a new wrapper around Word's
 * signature object.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class EmailOptions : IEmailOptions
    {
        private readonly Microsoft.Office.Interop.Word.EmailOptions _options;

        public EmailOptions(Microsoft.Office.Interop.Word.EmailOptions options)
        {
            _options = options;
        }

        public IEmailSignature EmailSignature => new EmailSignature(_options.EmailSignature);
    }
}
