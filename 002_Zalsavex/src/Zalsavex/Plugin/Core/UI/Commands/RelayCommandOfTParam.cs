/*
 * A WPF ICommand that passes its parameter, cast to TParam, to a synchronous action and to an
 * optional predicate. CanExecuteChanged is routed through CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.UI.Commands
{
    public class RelayCommand<TParam> : ICommand
    {
        private readonly Action<TParam> execute;

        private readonly Predicate<TParam> canExecute;

        /// <summary>
        /// Subscriptions are forwarded to CommandManager.RequerySuggested.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        public RelayCommand(Action<TParam> execute, Predicate<TParam> canExecute = null)
        {
            execute.ThrowIfNull(nameof(execute));
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled. An incompatible parameter, or null
            // for a value-type TParam, makes the cast throw.
            return canExecute?.Invoke((TParam)parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            // Runs synchronously on the calling thread, and any exception from the action reaches
            // the caller.
            execute.Invoke((TParam)parameter);
        }
    }
}
