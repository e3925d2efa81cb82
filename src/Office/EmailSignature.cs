// SKELETON: to be written (issue 6).
namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class EmailSignature : IEmailSignature
    {
        public EmailSignature(Microsoft.Office.Interop.Word.EmailSignature signature) { }
    }
}
