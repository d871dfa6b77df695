/*
 * Base view model implementing INotifyPropertyChanged. SetProperty stores a value and raises
 * PropertyChanged for the calling property's name only when Equals reports a difference, and
 * returns whether anything changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Telreria.TechClient
{
    // View model for controls and windows  
    public class ViewModelBase: INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public void ModelChanged()
        {
            // An empty property name tells WPF bindings that every property on the object may have
            // changed.
            OnPropertyChanged("");
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));                   // Fire off event
        }

        // Set then raise event
        public virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;

            if (propertyName != null)
                OnPropertyChanged(propertyName);

            return true;
        }
    }
}
