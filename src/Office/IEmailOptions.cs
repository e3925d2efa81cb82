namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// Word's e-mail options, which Outlook uses for its default signatures.
    /// </summary>
    internal interface IEmailOptions
    {
        IEmailSignature EmailSignature { get; }
    }
}
