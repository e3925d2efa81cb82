using System.Linq;
using System.Net.NetworkInformation;

namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Reads the MAC addresses of the machine's network interfaces, leaving out loopback and
    /// interfaces without a hardware address.
    /// </summary>
    internal sealed class MachineInfoProvider : IMachineInfoProvider
    {
        public MachineInfo GetMachineInfo()
        {
            var macAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(i => i.GetPhysicalAddress().ToString())
                .Where(a => a.Length != 0 && a.Any(c => c != '0'))
                .Distinct()
                .ToList();
            return new MachineInfo(macAddresses);
        }
    }
}
