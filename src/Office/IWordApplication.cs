using System;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// A running Word; disposing quits it.
    /// </summary>
    internal interface IWordApplication : IDisposable
    {
        IEmailOptions EmailOptions { get; }

        IWordDocument OpenDocument(string path);
    }
}
