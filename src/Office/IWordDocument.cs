// SKELETON: to be written (issue 6).
using System;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    internal interface IWordDocument : IDisposable
    {
        void Save();
    }
}
