using System;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.ComponentModel;

namespace Melmeto.CloudSignatureUpdateAgent.UI
{
    /// <summary>
    /// View model base class.
    /// </summary>
    internal abstract class ViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created before any derived constructor runs, so subclasses can add bindings and windows
        /// can copy them in their constructors.
        /// </summary>
        protected ViewModel()
        {
            CommandBindings = new CommandBindingCollection();
        }

        /// <summary>
        /// Occurs when the dialog should close.
        /// </summary>
        public event EventHandler<CloseDialogEventArgs> CloseDialog;

        /// <summary>
        /// Gets the command bindings.
        /// </summary>
        public CommandBindingCollection CommandBindings { get; }

        /// <summary>
        /// Raises the <see cref="CloseDialog" /> event.
        /// </summary>
        public void OnCloseDialog(bool? dialogResult)
        {
            // Nothing closes unless a window has subscribed, which each window does in its
            // constructor.
            CloseDialog?.Invoke(this, new CloseDialogEventArgs(dialogResult));
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">
        /// The name of the property that changed.
        /// </param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // SignInViewModel passes names explicitly so it can also raise changes for dependent
            // properties such as SignInTextBlock.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Occurs when a property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
