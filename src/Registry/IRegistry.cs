// SKELETON: to be written (issue 6).
namespace Melmeto.CloudSignatureUpdateAgent.Registry
{
    internal interface IRegistry
    {
    }
}
