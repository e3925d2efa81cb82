namespace Melmeto.CloudSignatureUpdateAgent
{
    /// <summary>
    /// The running Outlook.
    /// </summary>
    internal interface IOutlookProcess
    {
        /// <summary>
        /// The id of the running Outlook's process, or null when Outlook is not running.
        /// </summary>
        int? OutlookProcessId { get; }

        /// <summary>
        /// Asks the running Outlook to close, as its own close button does.
        /// </summary>
        void CloseOutlook();
    }
}
