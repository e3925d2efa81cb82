/*
 * Wraps one Word interop session so callers get its e-mail options and opened documents through
 * the agent's own wrapper types. Disposing the wrapper quits Word.
 */
using System.Diagnostics;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class WordApplication : IWordApplication
    {
        private const string Class = nameof(WordApplication);

        private readonly Microsoft.Office.Interop.Word.Application _application;

        public WordApplication(Microsoft.Office.Interop.Word.Application application)
        {
            _application = application;
        }

        /// <summary>
        /// Each read builds a new wrapper, but every wrapper is over the same interop e-mail
        /// options object.
        /// </summary>
        public IEmailOptions EmailOptions => new EmailOptions(_application.EmailOptions);

        public void Dispose()
        {
            Trace.WriteLine(new { Class, Method = nameof(Dispose) });
            // Documents are closed by their own wrappers; anything left open is discarded.
            _application.Quit(false);
        }

        public IWordDocument OpenDocument(string path)
        {
            Trace.WriteLine(new { Class, Method = nameof(OpenDocument), path });
            // The document wrapper takes over the opened document. Closing it is that wrapper's
            // job, not this class's.
            return new WordDocument(_application.Documents.Open(path));
        }
    }
}
