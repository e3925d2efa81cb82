// SKELETON: to be written (issue 6).
namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    internal interface IFileSystem
    {
    }
}
