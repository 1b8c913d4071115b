/*
 * Base class that gives view models change notification. SetProperty stores a value and raises
 * PropertyChanged only when the default equality comparer sees a difference, returning whether it
 * changed. The caller's member name fills in the property name automatically.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZalroRia.PoeMcu.Mvvm;

/// <summary>MVVM Toolkit-shaped observable base implemented inside the PoE module.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
