// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
namespace Microsoft.Office.Interop.Word
{
    /// <summary>Word's e-mail options.</summary>
    public class EmailOptions
    {
        public EmailSignature EmailSignature { get; } = new EmailSignature();
    }
}
