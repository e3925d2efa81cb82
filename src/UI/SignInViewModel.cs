/*
 * Backs both the sign-in and signed-in dialogs. Three routed commands ask the window to close,
 * Postpone with false and the other two with true. The User address appears in bold inside a
 * localized sentence built as WPF inlines, and setting User raises change notices for both User
 * and SignInTextBlock so the bound text is rebuilt.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    internal sealed class SignInViewModel : ViewModel
    {
        private string _user;

        /// <summary>
        /// Binds each button's command to its handler; the windows copy these bindings.
        /// </summary>
        public SignInViewModel()
        {
            PostponeCommand = new RoutedCommand();
            SignedInCommand = new RoutedCommand();
            SignInCommand = new RoutedCommand();
            CommandBindings.Add(new CommandBinding(PostponeCommand, Postpone));
            CommandBindings.Add(new CommandBinding(SignedInCommand, SignedIn));
            CommandBindings.Add(new CommandBinding(SignInCommand, SignIn));
        }

        public ICommand PostponeCommand { get; }
        public ICommand SignedInCommand { get; }
        public ICommand SignInCommand { get; }
        public TextBlock SignInTextBlock
        {
            // We need to set inlines through a method; the binding doesn't work
            get
            {
                // A new TextBlock is built on every read, so each change notice yields fresh
                // inlines.
                var textBlock = new TextBlock { TextWrapping = TextWrapping.Wrap };
                var text = string.Format(XmlEncode(Properties.UI.SignInText).Replace("{0}", "<Bold>{0}</Bold>"), XmlEncode(User));
                // The WPF namespace lets XamlReader resolve Span and Bold, and xml:space keeps the
                // spaces around the bold address.
                var span = (Span)XamlReader.Parse(@"<Span xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"" xml:space=""preserve"">" + text + @"</Span>");
                textBlock.Inlines.Add(span);
                return textBlock;
            }
        }

        public string User
        {
            get => _user;

            set
            {
                // Setting the same value raises no notices.
                if (value != _user)
                {
                    _user = value;
                    OnPropertyChanged(nameof(User));
                    OnPropertyChanged(nameof(SignInTextBlock));
                }
            }
        }

        private static string XmlEncode(string s)
        {
            var encoded = new StringBuilder(s);
            // Ampersands go first so the entities added next are not escaped again: "<" ends as
            // "&lt;", not "&amp;lt;".
            encoded.Replace(@"&", @"&amp;");
            encoded.Replace(@"<", @"&lt;");
            encoded.Replace(@">", @"&gt;");
            encoded.Replace("\"", @"&quot;");
            return encoded.ToString();
        }

        private void Postpone(object sender, ExecutedRoutedEventArgs e)
        {
            OnCloseDialog(false);
        }

        private void SignedIn(object sender, ExecutedRoutedEventArgs e)
        {
            OnCloseDialog(true);
        }

        private void SignIn(object sender, ExecutedRoutedEventArgs e)
        {
            // SignIn and SignedIn both close with true, so the dialog result alone cannot tell
            // them apart.
            OnCloseDialog(true);
        }
    }
}
