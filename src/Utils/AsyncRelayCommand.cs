/*
 * Wraps an asynchronous delegate as a WPF command, with an optional parameterless predicate that
 * gates it; the command parameter is ignored. Nothing here raises CanExecuteChanged on its own, so
 * owners call RaiseCanExecuteChanged when the predicate's inputs change.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZalroRia.Utils;

public class AsyncRelayCommand : ICommand
{
    private readonly Func<bool>? _canExecute;
    private readonly Func<Task> _execute;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
    {
        return _canExecute is null || _canExecute();
    }

    public async void Execute(object? parameter)
    {
        // The predicate is rechecked here, so a direct call while disabled does nothing.
        if (!CanExecute(parameter))
        {
            return;
        }

        await _execute();
    }

    [SuppressMessage("Design", "MA0046:Use EventHandler<T> to declare events", Justification = "Standard ICommand.CanExecuteChanged requires EventHandler")]
    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
