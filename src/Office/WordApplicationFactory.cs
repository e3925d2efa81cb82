using System;
using System.Diagnostics;
using Melmeto.CloudSignatureUpdateAgent.Logging;
using Melmeto.CloudSignatureUpdateAgent.Properties;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Starts Word through its interop assembly.
    /// </summary>
    internal sealed class WordApplicationFactory
    {
        private const string Class = nameof(WordApplicationFactory);

        private readonly IEventLog _log;

        public WordApplicationFactory(IEventLog log)
        {
            _log = log;
        }

        /// <summary>
        /// A new Word, or null (logged as a warning) when Word cannot be started, as where it is
        /// not installed.
        /// </summary>
        public IWordApplication CreateWordApplication()
        {
            try
            {
                return new WordApplication(new Microsoft.Office.Interop.Word.Application());
            }
            catch (Exception ex)
            {
                Trace.WriteLine(new { Class, Method = nameof(CreateWordApplication), Error = ex.Message });
                _log.WriteEntry(EventId.UnableToCreateWordApplication, LogLevel.Warning, ex, Resources.UnableToCreateWordApplication);
                return null;
            }
        }
    }
}
