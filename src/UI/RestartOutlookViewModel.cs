/*
 * Backs the restart prompt with two routed commands whose handlers ask the window to close, Cancel
 * with false and OK with true, through the base class's CloseDialog event.
 */
using System.Windows.Input;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal sealed class RestartOutlookViewModel : ViewModel
    {
        /// <summary>
        /// Binds each button's command to its handler; the window copies these bindings.
        /// </summary>
        public RestartOutlookViewModel()
        {
            // Each instance makes its own commands, so these bindings only match commands from
            // this same view model.
            CancelCommand = new RoutedCommand();
            OkCommand = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(CancelCommand, Cancel));
            CommandBindings.Add(new CommandBinding(OkCommand, Ok));
        }

        public ICommand CancelCommand { get; }

        public ICommand OkCommand { get; }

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
