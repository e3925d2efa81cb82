// A plain stand-in for Word's interop assembly: Word is a host program that is not on this machine.
using System.IO;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// A file open in Word. Its content is kept as read, so saving rewrites the file as it was
    /// opened; its pictures are not read.
    /// </summary>
    public class Document
    {
        private readonly byte[] _content;
        private readonly Documents _documents;
        private readonly string _path;

        internal Document(Documents documents, string path, byte[] content)
        {
            _documents = documents;
            _path = path;
            _content = content;
        }

        public InlineShapes InlineShapes { get; } = new InlineShapes();

        /// <summary>True while the file holds the document as it is.</summary>
        public bool Saved { get; set; } = true;

        /// <summary>Writes the document over its file when it is not <see cref="Saved"/>.</summary>
        public void Save()
        {
            if (!Saved)
            {
                File.WriteAllBytes(_path, _content);
                Saved = true;
            }
        }

        /// <summary>Closes the document, saving it first only when SaveChanges is true.</summary>
        public void Close(object SaveChanges = null)
        {
            if (SaveChanges is bool save && save)
            {
                Save();
            }

            _documents.OpenDocuments.Remove(this);
        }
    }
}
