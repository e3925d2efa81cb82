namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// How the download of one profile address ended.
    /// </summary>
    internal enum AddressStatus
    {
        DownloadedFromServer,
        UnknownAddress,
        Forbidden,
        Skipped,
        Postponed,
        Error,
    }
}
