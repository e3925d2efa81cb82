using System.Windows.Input;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal sealed class RestartOutlookViewModel : ViewModel
    {
        public ICommand CancelCommand { get; }

        public ICommand OkCommand { get; }

        /// <summary>
        /// Cancel closes with false, meaning restart later; Ok closes with true.
        /// </summary>
        private void Cancel(object sender, ExecutedRoutedEventArgs e)
        {
            OnCloseDialog(false);
        }

        private void Ok(object sender, ExecutedRoutedEventArgs e)
        {
            OnCloseDialog(true);
        }
    }
}
