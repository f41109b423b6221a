/*
 * A WPF ICommand that runs an asynchronous delegate with a typed parameter, gated by an optional
 * predicate. WPF re-queries CanExecute whenever CommandManager raises RequerySuggested.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.UI.Commands
{
    public class AsyncRelayCommand<TParam> : ICommand
    {
        private readonly Func<TParam, Task> execute;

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

        public AsyncRelayCommand(Func<TParam, Task> execute, Predicate<TParam> canExecute = null)
        {
            execute.ThrowIfNull(nameof(execute));
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled. The cast throws if the parameter is
            // not a TParam, or if it is null and TParam is a value type.
            return canExecute?.Invoke((TParam)parameter) ?? true;
        }

        /// <summary>
        /// The returned Task is dropped, so this method returns as soon as the delegate reaches its
        /// first incomplete await.
        /// </summary>
        public void Execute(object parameter)
        {
            //Fire and forget
            execute.Invoke((TParam)parameter);
        }
    }
}
