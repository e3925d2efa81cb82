// SKELETON: to be written (issue 6).
using System;
using System.Collections.Generic;
using Melmeto.CloudSignatureUpdateAgent.Registry;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class OutlookRegistryEditor
    {
        public OutlookRegistryEditor(IRegistry registry) { }
        public int? DisableRoamingSignatures { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int? DisableRoamingSignaturesBackup { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string SignaturesFolderPath => throw new NotImplementedException();
        public IEnumerable<Tuple<string, string, bool>> GetProfileAddresses(bool includeAdditionalMailboxes) => throw new NotImplementedException();
    }
}
