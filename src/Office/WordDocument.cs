using System;
using System.Linq;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class WordDocument : IWordDocument
    {
        private readonly Microsoft.Office.Interop.Word.Document _document;
        private bool _disposed;

        public WordDocument(Microsoft.Office.Interop.Word.Document document)
        {
            // A null document is rejected here so that later calls need no check.
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        public void Dispose()
        {
            // Closing passes false so unsaved changes are discarded; a second Dispose does
            // nothing.
            if (_disposed)
            {
                return;
            }

            _document.Close(false);

            _disposed = true;
        }

        public void Save()
        {
            // Only linked images are being converted to data URIs; others images use relative paths referring to files
            // that are no longer present, so need to be saved with the document.
            var inlineShapes = _document.InlineShapes.Cast<Microsoft.Office.Interop.Word.InlineShape>().ToList();
            foreach (var inlineShape in inlineShapes)
            {
                // Only pictures linked to an absolute file path are embedded; other links are kept
                // as they are.
                if (inlineShape.Type == Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapeLinkedPicture
                    && inlineShape.LinkFormat != null && Uri.TryCreate(inlineShape.LinkFormat.SourceFullName,
                                                           UriKind.Absolute, out var uri)
                    && uri.IsFile)
                {
                    inlineShape.LinkFormat.SavePictureWithDocument = true;
                }
            }

            // Forcing Saved to false makes Save write the file even when Word sees no changes.
            _document.Saved = false;
            _document.Save();
        }
    }
}
