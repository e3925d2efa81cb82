namespace Melmeto.CloudSignatureUpdateAgent.Download
{
    /// <summary>
    /// The kind of mail client that signatures are rendered for.
    /// </summary>
    internal enum ClientType
    {
        Desktop,
    }
}
