namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Describes this machine for signature requests.
    /// </summary>
    internal interface IMachineInfoProvider
    {
        MachineInfo GetMachineInfo();
    }
}
