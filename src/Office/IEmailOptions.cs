// SKELETON: to be written (issue 6).
namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal interface IEmailOptions
    {
        IEmailSignature EmailSignature { get; }
    }
}
