namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// Creates a signature service client for an endpoint.
    /// </summary>
    internal interface ISignatureServiceClientFactory
    {
        ISignatureServiceClient CreateSignatureServiceClient(string signatureServiceUri);
    }
}
