using System;

namespace Melmeto.CloudSignatureUpdateAgent.Logging
{
    /// <summary>
    /// Writes entries to the Windows event log.
    /// </summary>
    internal interface IEventLog
    {
        void WriteEntry(EventId eventId, LogLevel level, string message);

        void WriteEntry(EventId eventId, LogLevel level, Exception ex, string message);
    }
}
