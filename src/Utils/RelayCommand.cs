/*
 * Wraps a synchronous parameterless delegate as a WPF command, with an optional predicate for
 * CanExecute. Both ignore the command parameter.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;

namespace ZalroRia.Utils;

public class RelayCommand : ICommand
{
    private readonly Func<bool>? _canExecute;
    private readonly Action _execute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return _canExecute is null || _canExecute();
    }

    public void Execute(object? parameter)
    {
        // Execute does not recheck CanExecute, so a direct call runs the delegate even when the
        // predicate is false.
        _execute();
    }

    [SuppressMessage("Design", "MA0046:Use EventHandler<T> to declare events", Justification = "Standard ICommand.CanExecuteChanged requires EventHandler")]
    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
