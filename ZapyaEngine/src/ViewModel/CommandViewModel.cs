using System;
using System.Windows;
using System.Windows.Input;

using ZapyaUtilities;

namespace ZapyaEngine.ViewModel
{
    /// <summary>
    /// Pairs a display name with a command so a view can bind a label and an action together; the
    /// command must be non-null.
    /// </summary>
    public class CommandViewModel : ViewModelBase
    {
        /// <summary>
        /// Initialize a new instance of the CommandViewModel class.
        /// </summary>
        /// <param name="displayName">The command display name.</param>
        /// <param name="command">The command.</param>
        public CommandViewModel(string displayName, ICommand command)
        {
            // Rejecting null here means Command can be invoked by bindings without a null check.
            if (command == null)
                throw new ArgumentNullException("command");

            base.DisplayName = displayName;
            this.Command = command;
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        public ICommand Command
        {
            get;
            // Private setter keeps the command fixed after construction.
            private set;
        }

    }
}
