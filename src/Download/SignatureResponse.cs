/*
 * Parsed reply from the signature service, pairing Outlook settings with the rendered signatures.
 * An empty response body yields null instead of an instance.
 */
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class SignatureResponse
    {
        public SignatureResponse(SignatureOutlookSettings settings, IReadOnlyCollection<RenderedSignature> signatures)
        {
            Settings = settings;
            Signatures = signatures;
        }

        public SignatureOutlookSettings Settings { get; }

        public IReadOnlyCollection<RenderedSignature> Signatures { get; }
    }
}
