/*
 * Provides the change-notification base shared by the view models, plus no-op OnAppearing and
 * OnDisappearing hooks that derived view models override.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Telreria.TechClient.Mobile.ViewModels;


public class ViewModelBase : INotifyPropertyChanged
{
    protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = "", Action onChanged = null) {
        // Equal values change nothing and raise no event. Otherwise the field is set,
        // PropertyChanged fires, onChanged runs, and true is returned.
        if (Equals(storage, value))
            return false;
        storage = value;
        OnPropertyChanged(propertyName);
        if (onChanged != null)
            onChanged();
        return true;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "") {
        PropertyChanged?.Invoke(this, new(propertyName));
    }

    internal virtual async Task OnAppearing() { }
    internal virtual async Task OnDisappearing() { }
}
