/*
 * Fixes the command parameter type to object, so both constructors forward unchanged to the
 * generic base and the cast to T always succeeds for any argument.
 */
using System;

namespace Telvonex.UI.Components.TestAppCore.Commands
{
    internal class Command : Command<object>
    {
        /// <inheritdoc cref="Command{T}.Command(System.Action{T},System.Func{T,bool})"/>
        public Command(Action<object> execute, Func<object,bool> canExecute = null) : base(execute, canExecute) { }

        /// <inheritdoc cref="Command{T}.Command(System.Action,System.Func{bool})"/>
        public Command(Action execute, Func<bool> canExecute = null) : base(execute, canExecute) { }
    }
}
