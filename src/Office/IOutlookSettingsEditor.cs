using Melmeto.CloudSignatureUpdateAgent.Download;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Applies downloaded settings to Outlook.
    /// </summary>
    internal interface IOutlookSettingsEditor
    {
        /// <summary>
        /// Applies the address's settings; true when Outlook must restart to take them.
        /// </summary>
        bool ApplySettings(ProfileAddress address);

        /// <summary>
        /// Undoes what <see cref="ApplySettings"/> set.
        /// </summary>
        void Reset();
    }
}
