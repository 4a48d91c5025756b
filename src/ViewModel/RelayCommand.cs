/*
 * Wraps a delegate as a WPF ICommand: Execute passes the parameter to the stored action, and
 * CanExecute asks the optional predicate, returning true when none was given.
 */
using System;
using System.Windows.Input;

namespace quateRo.ViewModel
{
    public class RelayCommand : ICommand
    {

        private readonly Action<Object> _execute;
        private readonly Predicate<Object> _canExecute;

        public RelayCommand(Action<Object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<Object> execute, Predicate<Object> canExecute)
        {
            // Rejecting a null action here means Execute never has to check it.
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            this._execute = execute;
            this._canExecute = canExecute;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public Boolean CanExecute(Object parameter)
        {
            return _canExecute == null ? true : _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers go to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its
            // own triggers.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(Object parameter)
        {
            _execute(parameter);
        }
    }
}
