/*
 * Holds the MAC address strings it is given and exposes them through a read-only collection
 * property.
 */
using System.Collections.Generic;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    internal sealed class MachineInfo
    {
        public MachineInfo(IReadOnlyCollection<string> macAddresses)
        {
            MacAddresses = macAddresses;
        }

        public IReadOnlyCollection<string> MacAddresses { get; }
    }
}
