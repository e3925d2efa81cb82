// SKELETON: to be written (issue 4).
using System;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;
using Melmeto.CloudSignatureUpdateAgent.Logging;

namespace Melmeto.CloudSignatureUpdateAgent.Auth
{
    internal sealed class ProtectedFileCache : ITokenStore
    {
        public ProtectedFileCache(IFileSystem fileSystem, string protectedFilePath, IEventLog log) { }
        public bool IsMsal { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public byte[] LoadCache() => throw new NotImplementedException();
        public void SaveCache(byte[] cache) => throw new NotImplementedException();
    }
}
