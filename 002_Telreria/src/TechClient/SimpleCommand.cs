using System.Windows.Input;

namespace Telreria.TechClient
{
    // A light-weight command class for MVVM command binding
    public class SimpleCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?> _canExecute;

        public SimpleCommand(Action<object?> execute)
        {
            _execute = execute;
            _canExecute = CanAlwaysExecute;
        }

        public SimpleCommand(Action<object?> execute, Predicate<object?> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }


        // If the command CanExecute status changes, sense it
        public event EventHandler? CanExecuteChanged
        {
            add
            {
                // Hooks CommandManager.RequerySuggested, so WPF re-asks CanExecute on its own
                // triggers such as focus and input changes.
                CommandManager.RequerySuggested += value;
            }

            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }


        // Commands can always execute
        public bool CanAlwaysExecute(object? parameter)
        {
            return true;
        }

        // If we didn't specify whether the command can execute, assume it can
        public bool CanExecute(object? parameter)
        {
            // A null parameter is replaced with a new object, so the predicate never receives
            // null.
            return _canExecute(parameter ?? new Object());
        }

        // Execute the command (parameter defaults to something non-null)
        public void Execute(object? parameter)
        {
            _execute(parameter ?? new Object());
        }
    }
}
