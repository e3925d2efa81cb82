// SKELETON: to be written (issue 6).
using Melmeto.CloudSignatureUpdateAgent.Logging;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class WordApplicationFactory
    {
        public WordApplicationFactory(IEventLog log) { }
    }
}
