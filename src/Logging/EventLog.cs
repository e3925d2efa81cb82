/*
 * Writes log entries to the Windows event log under the source given at construction, tracing each
 * call first and clipping messages that are too long. The overload taking an exception adds the
 * exception's text to the message and then goes through the same path. If the event log write
 * throws, the error is swallowed and reported only to Trace.
 */
using System;
using System.Diagnostics;

namespace Melmeto.CloudSignatureUpdateAgent.Logging
{
    internal sealed class EventLog : IEventLog
    {
        private const string Ellipsis = "...";
        /// <summary>
        /// Upper bound on the logged text, ellipsis included: a 40000-character message keeps its
        /// first 31836 characters plus "...", giving exactly 31839.
        /// </summary>
        private const int MaxLength = 31839;

        private readonly string _source;

        public EventLog(string source)
        {
            _source = source;
        }

        private static string ClipMessage(string message)
        {
            if (message.Length <= MaxLength)
            {
                return message;
            }

            return message.Substring(0, MaxLength - Ellipsis.Length) + Ellipsis;
        }

        public void WriteEntry(EventId eventId, LogLevel level, string message)
        {
            Trace.WriteLine(new
                {
                    EventLog = nameof(EventLog),
                    Method = nameof(WriteEntry),
                    EventId = eventId,
                    LogLevel = level,
                    Message = message
                }
            );
            try
            {
                // LogLevel is cast by number, so each of its values must equal the matching
                // EventLogEntryType value; the event ID goes in as an int.
                System.Diagnostics.EventLog.WriteEntry(_source, ClipMessage(message), (EventLogEntryType)level, (int)eventId);
            }
            catch (Exception ex)
            {
                // The unclipped message goes to Trace here, with a UTC timestamp and the
                // exception's message.
                Trace.WriteLine(string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] Unable to write event {1} to log '{2}' with " + "message '{3}'. {4}", DateTime.UtcNow, eventId, _source, message, ex.Message));
            }
        }

        public void WriteEntry(EventId eventId, LogLevel level, Exception ex, string message)
        {
            // The exception's full ToString follows a blank line, and the combined text is then
            // clipped, so a long stack trace can lose its end.
            WriteEntry(eventId, level, message + "\r\n\r\n" + ex);
        }
    }
}
