// SKELETON: to be written (issue 6).
using System;
using Melmeto.CloudSignatureUpdateAgent.Registry;

namespace Melmeto.CloudSignatureUpdateAgent.Installation
{
    internal sealed class InstallationChecker
    {
        public InstallationChecker(IRegistry registry) { }
        public bool IsInstalled => throw new NotImplementedException();
    }
}
