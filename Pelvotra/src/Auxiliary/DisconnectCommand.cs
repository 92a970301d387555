using System;
using System.Windows.Input;

namespace Pelvotra.Auxiliary
{
    /// <summary>
    /// A command to disconnect the device from the communication manager.
    /// </summary>
    public class DisconnectCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        /// <summary>
        /// Initializes a new instance of the <see cref="DisconnectCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <exception cref="System.ArgumentNullException">Execute action cannot be null</exception>
        public DisconnectCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // Execute is required; canExecute may be null.
            if (execute == null) throw new ArgumentNullException("Execute action cannot be null");
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handles if the command CanExecute of a not
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        /// <returns>True if the command can be executed, else false.</returns>
        public bool CanExecute(object parameters)
        {
            // A null predicate means the command is always enabled.
            return _canExecute == null || _canExecute.Invoke(parameters);
        }

        /// <summary>
        /// Occurs when [can execute changed].
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Hooking RequerySuggested lets WPF ask CanExecute again whenever input or focus
            // changes, so this class never raises the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        /// <param name="parameters">The parameters.</param>
        public void Execute(object parameters)
        {
            // This runs without checking CanExecute. WPF checks it before invoking, but direct
            // callers must check it themselves.
            _execute.Invoke(parameters);
        }
    }
}
