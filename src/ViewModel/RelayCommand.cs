/*
 * Two WPF command types: RelayCommand<T> passes the command parameter to its delegates and lets
 * WPF re-query CanExecute through CommandManager.RequerySuggested, while DelegateCommand runs a
 * parameterless action, is always enabled and never raises CanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace ZenteTia.ViewModel
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled, and a parameter that is null or not
            // a T reaches the delegates as default(T); for example, a string parameter on
            // RelayCommand<int> arrives as 0.
            return _canExecute == null || _canExecute(parameter is T t ? t : default(T));
        }

        public void Execute(object parameter)
        {
            _execute(parameter is T t ? t : default(T));
        }
    }

    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
