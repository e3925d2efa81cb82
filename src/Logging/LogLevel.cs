namespace Melmeto.CloudSignatureUpdateAgent.Logging
{
    /// <summary>
    /// Severity of an event-log entry. The values equal those of
    /// <see cref="System.Diagnostics.EventLogEntryType"/>, which <see cref="EventLog"/> casts to.
    /// </summary>
    internal enum LogLevel
    {
        Error = 1,
        Warning = 2,
        Information = 4,
    }
}
