using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Writes downloaded signatures into Outlook's signatures folder, keeping a backup of the
    /// user's own signatures.
    /// </summary>
    internal interface ISignatureWriter
    {
        /// <summary>
        /// True once the user's own signatures are backed up.
        /// </summary>
        bool IsBackedUp { get; }

        /// <summary>
        /// Removes the signatures the agent wrote, and with <paramref name="removeExistingSignatures"/>
        /// every other signature too.
        /// </summary>
        Task ClearSignaturesAsync(bool removeExistingSignatures, CancellationToken cancel);

        /// <summary>
        /// Brings back the backed-up signatures.
        /// </summary>
        void Restore();

        /// <summary>
        /// Writes the downloaded signatures of an address.
        /// </summary>
        Task WriteSignaturesAsync(ProfileAddress address, CancellationToken cancel);
    }
}
