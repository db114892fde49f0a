// Stand-in for the maker's Identity.Net library (no registry serves it), written from its callers.
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Identity.Net.Mvvm
{
    /// <summary>
    /// Base of the view models: property change notification and the shared command gate.
    /// <see cref="Dispatcher"/> is set once by the view layer and used to reach the UI thread.
    /// </summary>
    public abstract class BaseCommand : INotifyPropertyChanged
    {
        public static IDispatcher Dispatcher { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Stores the value and raises PropertyChanged; returns false when it did not change.</summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
            return true;
        }

        /// <summary>Raises PropertyChanged for a property whose value is computed.</summary>
        protected void SetProperty([CallerMemberName] string propertyName = null)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        public void UPropertyChanged(string propertyName)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// The gate the view models hand to their commands. A view model has no busy state of its
        /// own here, so every command may run; the views check it before Execute.
        /// </summary>
        protected bool CanExecute(object parameter)
        {
            return true;
        }
    }
}
