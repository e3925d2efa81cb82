/*
 * Numbers the agent's event-log entries in bands by area: agent lifetime from 1000, update passes
 * from 1100, authentication and token cache from 1200, service discovery and download from 1300,
 * and Word from 1400.
 */
namespace Melmeto.CloudSignatureUpdateAgent.Logging
{
    /// <summary>
    /// Identifies each kind of event-log entry the agent writes.
    /// </summary>
    internal enum EventId
    {
        AgentStarting = 1000,
        AgentStopped = 1001,
        AgentFailure = 1002,
        UpdateStarting = 1100,
        UpdateCompleted = 1101,
        UpdateFailed = 1102,
        UpdateCancelled = 1103,
        UnableToParseEmailAddress = 1104,
        /// <summary>
        /// The authenticator writes these for silent and prompted sign-in, and the protected file
        /// cache writes the cache read and write failures.
        /// </summary>
        AcquiredSilentAuthToken = 1200,
        AuthenticationSuccess = 1201,
        AuthenticationFailure = 1202,
        AutoAuthenticationFailure = 1203,
        CacheReadFailure = 1204,
        CacheWriteFailure = 1205,
        CacheUserMigrationFailure = 1206,
        UnableToLoadOpenIdConfiguration = 1300,
        UnableToLocateSignatureService = 1301,
        DownloadingSignatures = 1302,
        NotAuthenticatingOverPlainText = 1303,
        GetSignaturesAuthRetrying = 1304,
        GetSignaturesDownloadRetrying = 1305,
        SignaturesNotFound = 1306,
        SignatureUpdatePostponed = 1307,
        UnableToCreateWordApplication = 1400,
    }
}
