// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
using System.Linq;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>A Word session: its open documents and its e-mail options.</summary>
    public class Application
    {
        public Documents Documents { get; } = new Documents();

        public EmailOptions EmailOptions { get; } = new EmailOptions();

        /// <summary>Closes every open document, saving them only when asked.</summary>
        public void Quit(object SaveChanges = null)
        {
            foreach (var document in Documents.OpenDocuments.ToList())
            {
                document.Close(SaveChanges);
            }
        }
    }
}
