// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using System.Windows.Input;

namespace Identity.Net.Mvvm
{
    /// <summary>ICommand over a delegate, with an optional gate.</summary>
    public class RelayCommand : RelayCommand<object>
    {
        public RelayCommand(Action execute)
            : this(execute, (Func<object, bool>)null)
        {
        }

        public RelayCommand(Action execute, bool canExecute)
            : this(execute, _ => canExecute)
        {
        }

        public RelayCommand(Action execute, Func<bool> canExecute)
            : this(execute, canExecute == null ? null : _ => canExecute())
        {
        }

        public RelayCommand(Action execute, Func<object, bool> canExecute)
            : base(execute == null ? null : _ => execute(), canExecute)
        {
        }
    }

    /// <summary>ICommand over a delegate that takes the command parameter.</summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<T> execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        // The gate is read each time the command runs; nothing announces changes to it.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return _canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            if (!CanExecute(parameter)) return;
            _execute(parameter is T typed ? typed : default);
        }
    }
}
