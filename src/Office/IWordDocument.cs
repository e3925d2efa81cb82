using System;

namespace Melmeto.CloudSignatureUpdateAgent.Office
{
    /// <summary>
    /// A document open in Word; disposing closes it without saving.
    /// </summary>
    internal interface IWordDocument : IDisposable
    {
        /// <summary>
        /// Saves the document over its file, keeping its file-linked pictures with it.
        /// </summary>
        void Save();
    }
}
