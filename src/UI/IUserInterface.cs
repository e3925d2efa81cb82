using System.Windows;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// The agent's windows and message boxes.
    /// </summary>
    internal interface IUserInterface
    {
        MessageBoxResult ShowMessageBox(string message);

        /// <summary>
        /// Prompts to close Outlook, again and again, for as long as the same Outlook runs.
        /// </summary>
        void ShowOutlookRestartPrompt();

        /// <summary>
        /// True when the user chose to sign in, false when they postponed.
        /// </summary>
        bool ShowSignInWindow(string smtpAddress);

        bool ShowSignedInWindow();

        void CloseSignInWindow();
    }
}
