/*
 * Typed variant of the synchronous command. The command parameter is cast to T and passed to both
 * the action and the optional predicate.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace ZalroRia.Utils;

public class RelayCommand<T> : ICommand
{
    private readonly Func<T, bool>? _canExecute;
    private readonly Action<T> _execute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        // A parameter of another type throws InvalidCastException. Null passes through for
        // reference types but throws when T is a non-nullable value type.
        return _canExecute is null || _canExecute((T)parameter!);
    }

    public void Execute(object? parameter)
    {
        _execute((T)parameter!);
    }

    [SuppressMessage("Design", "MA0046:Use EventHandler<T> to declare events", Justification = "Standard ICommand.CanExecuteChanged requires EventHandler")]
    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
