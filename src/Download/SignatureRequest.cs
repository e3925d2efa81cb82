/*
 * Body posted to the signature service, holding the sender, machine information and a
 * string-to-string context map. ClientTypes is fixed in the constructor, so every request asks
 * only for desktop signatures.
 */
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    sealed class SignatureRequest
    {
        public SignatureRequest(string sender, MachineInfo machineInfo, IReadOnlyDictionary<string, string> context)
        {
            Sender = sender;
            MachineInfo = machineInfo;
            // With the shared StringEnumConverter this serializes as ["Desktop"].
            ClientTypes = new[]
            {
                ClientType.Desktop
            };
            Context = context;
        }

        public IReadOnlyCollection<ClientType> ClientTypes { get; }

        public IReadOnlyDictionary<string, string> Context { get; }

        public MachineInfo MachineInfo { get; }

        public string Sender { get; }
    }
}
