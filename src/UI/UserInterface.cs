using System;
using System.Windows;
using Melmeto.CloudSignatureUpdateAgent.Time;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal sealed class UserInterface : IUserInterface
    {
        private static readonly TimeSpan ProcessPollInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan ProcessRestartPromptInterval = TimeSpan.FromMinutes(30);

        private SignInViewModel SignInView { get; set; }
        private readonly IOutlookProcess _outlook;
        private readonly ITimeProvider _time;

        public UserInterface(IOutlookProcess outlook, ITimeProvider time)
        {
            _outlook = outlook;
            _time = time;
        }

        public MessageBoxResult ShowMessageBox(string message)
        {
            return MessageBox.Show(message, Properties.UI.WindowTitle);
        }

        /// <summary>
        /// Shows the Prompt.
        /// </summary>
        /// <returns>
        /// true if user wants to restart outlook now.
        /// false if user wants to restart later.
        /// </returns>
        private bool ShowOutlookRestartWindow()
        {
            // The window is created on the UI thread. Only an explicit true counts as "restart
            // now".
            return Application.Current.Dispatcher.Invoke(() => new RestartOutlookWindow(new RestartOutlookViewModel()).ShowDialog() == true);
        }

        public void ShowOutlookRestartPrompt()
        {
            var outlookProcessId = _outlook.OutlookProcessId;

            // If outlook's process ID is null, then restarting the agent won't actually help matters
            if (!outlookProcessId.HasValue)
            {
                return;
            }

            while (true)
            {
                // OK closes Outlook. Cancel brings the prompt back every
                // ProcessRestartPromptInterval for as long as the same Outlook process keeps running.
                if (ShowOutlookRestartWindow())
                {
                    _outlook.CloseOutlook();
                }

                var timeElapsed = TimeSpan.Zero;

                // Time is counted in poll steps, not read from a clock. 30 minutes at 1 second
                // each is 1800 polls, and time spent in the dialog is not counted.
                while (timeElapsed < ProcessRestartPromptInterval)
                {
                    // If there isn't an Outlook process running, or the Outlook process isn't the one that was open when the agent started, then there's no need to restart the agent
                    if (_outlook.OutlookProcessId != outlookProcessId)
                    {
                        return;
                    }

                    // Blocks the calling thread between polls. Calling this from the dispatcher
                    // thread would freeze the UI.
                    _time.Delay(ProcessPollInterval);

                    timeElapsed = timeElapsed.Add(ProcessPollInterval);
                }
            }
        }

        public bool ShowSignInWindow(string smtpAddress)
        {
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Kept while the dialog is open so that CloseSignInWindow can close it from
                    // another thread.
                    var viewModel = SignInView = new SignInViewModel() { User = smtpAddress };
                    try
                    {
                        return new SignInWindow(viewModel).ShowDialog() == true;
                    }
                    finally
                    {
                        SignInView = null;
                    }
                }
            );
        }

        public bool ShowSignedInWindow()
        {
            return Application.Current.Dispatcher.Invoke(() =>
                {
                    // This view model is not stored, so CloseSignInWindow cannot close this
                    // window.
                    var viewModel = new SignInViewModel();
                    return new SignedInWindow(viewModel).ShowDialog() == true;
                }
            );
        }

        public void CloseSignInWindow()
        {
            if (SignInView != null)
            {
                // Closes with true, as if the user had confirmed. The call is marshalled because
                // the close handler touches the window.
                Application.Current.Dispatcher?.Invoke(() => SignInView?.OnCloseDialog(true));
            }
        }
    }
}
