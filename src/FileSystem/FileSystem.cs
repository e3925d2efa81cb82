// SKELETON: to be written (issue 6).
namespace Melmeto.CloudSignatureUpdateAgent.FileSystem
{
    internal sealed class FileSystem : IFileSystem
    {
    }
}
