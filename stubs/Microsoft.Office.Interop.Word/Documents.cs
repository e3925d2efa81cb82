// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>The documents open in a Word session.</summary>
    public class Documents
    {
        internal List<Document> OpenDocuments { get; } = new List<Document>();

        /// <summary>Opens the file as it is; a missing file throws, as in Word.</summary>
        public Document Open(object FileName)
        {
            var path = (string)FileName;
            var document = new Document(this, path, File.ReadAllBytes(path));
            OpenDocuments.Add(document);
            return document;
        }
    }
}
