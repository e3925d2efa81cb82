// SKELETON: to be written (issue 6).
using System;
using System.Threading;
using System.Threading.Tasks;
using Melmeto.CloudSignatureUpdateAgent.Download;
using Melmeto.CloudSignatureUpdateAgent.FileSystem;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal sealed class SignatureWriter : ISignatureWriter
    {
        public SignatureWriter(IFileSystem fileSystem, OutlookRegistryEditor registry, HtmlImageResizer imageResizer) { }
        public bool IsBackedUp => throw new NotImplementedException();
        public Task ClearSignaturesAsync(bool removeExistingSignatures, CancellationToken cancel) => throw new NotImplementedException();
        public void Restore() => throw new NotImplementedException();
        public Task WriteSignaturesAsync(ProfileAddress address, CancellationToken cancel) => throw new NotImplementedException();
    }
}
