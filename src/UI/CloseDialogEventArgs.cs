/*
 * Carries the result a view model wants its dialog closed with; null is allowed.
 */
using System;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal sealed class CloseDialogEventArgs : EventArgs
    {
        public CloseDialogEventArgs(bool? dialogResult)
        {
            DialogResult = dialogResult;
        }

        public bool? DialogResult { get; }
    }
}
