namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    /// <summary>
    /// Chooses the Azure application for a tenant region.
    /// </summary>
    internal interface IApplicationPicker
    {
        AzureApplication GetApplication(string region);
    }
}
