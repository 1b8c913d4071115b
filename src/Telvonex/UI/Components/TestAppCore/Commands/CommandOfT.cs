/*
 * Adapts delegates to WPF's ICommand: CanExecute and Execute cast the incoming object to T before
 * calling them, and CanExecuteChanged fires only when ForceCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace Telvonex.UI.Components.TestAppCore.Commands
{
    internal class Command<T> : ICommand
    {
        private readonly Action<T> execute;
        private readonly Func<T, bool> canExecute;

        public Command(Action<T> execute, Func<T, bool> canExecute = null)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            // A missing predicate means the command is always executable.
            this.canExecute = canExecute ?? (o => true);
        }

        public Command(Action execute, Func<bool> canExecute = null)
        {
            if (execute is null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            this.execute = parameter => execute();

            // Variable reassignment
            canExecute = canExecute ?? (() => true);

            // The parameterless overload ignores the parameter in both delegates; the local
            // canExecute is defaulted first so the lambda captures a non-null delegate.
            this.canExecute = parameter => canExecute();
        }

        public event EventHandler CanExecuteChanged;

        public void ForceCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// A parameter of another type throws InvalidCastException here, as in Execute.
        /// </summary>
        public bool CanExecute(object parameter) => canExecute((T)parameter);

        public void Execute(object parameter) => execute((T)parameter);
    }
}
