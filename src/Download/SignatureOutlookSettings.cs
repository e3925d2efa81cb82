/*
 * Outlook-related settings returned with the signatures. They hold optional ids of the default
 * signatures for new messages and for replies, an integer update frequency, and flags for
 * disabling signature selection, removing existing signatures and allowing roaming signatures.
 */
using System;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class SignatureOutlookSettings
    {
        public SignatureOutlookSettings(Guid? defaultNew, Guid? defaultReply, bool disableSignatureSelection, int updateFrequency, bool removeExistingSignatures, bool allowRoamingSignatures)
        {
            DefaultNew = defaultNew;
            DefaultReply = defaultReply;
            DisableSignatureSelection = disableSignatureSelection;
            UpdateFrequency = updateFrequency;
            RemoveExistingSignatures = removeExistingSignatures;
            AllowRoamingSignatures = allowRoamingSignatures;
        }

        public bool AllowRoamingSignatures { get; }

        /// <summary>
        /// Both default ids are nullable, so either may be absent from the response.
        /// </summary>
        public Guid? DefaultNew { get; }

        public Guid? DefaultReply { get; }

        public bool DisableSignatureSelection { get; }

        public bool RemoveExistingSignatures { get; }

        public int UpdateFrequency { get; }
    }
}
