namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// The default signatures of new messages and of replies and forwards, by signature name; an
    /// empty name means none.
    /// </summary>
    internal interface IEmailSignature
    {
        string NewMessageSignature { get; set; }

        string ReplyMessageSignature { get; set; }
    }
}
