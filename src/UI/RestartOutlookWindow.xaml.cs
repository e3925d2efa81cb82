/*
 * Hosts the restart prompt: the view model is its data context, its commands come from the view
 * model, and it closes with whatever result CloseDialog carries.
 */
using System.Windows;
using System.Windows.Input;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// Interaction logic for RestartOutlookWindow.xaml
    /// </summary>
    internal partial class RestartOutlookWindow
    {
        public RestartOutlookWindow(RestartOutlookViewModel viewModel)
        {
            DataContext = viewModel;

            // Copying the bindings lets the buttons' commands reach the view model's handlers.
            CommandBindings.AddRange(viewModel.CommandBindings);

            InitializeComponent();

            viewModel.CloseDialog += (sender, e) =>
                {
                    // DialogResult becomes what ShowDialog returns; setting it throws if the
                    // window was not opened with ShowDialog.
                    DialogResult = e.DialogResult;
                    Close();
                };
        }

        private void Header_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left-button press on the header drags the borderless window.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            SystemCommands.MinimizeWindow(this);
        }
    }
}
