/*
 * A WPF ICommand around a parameterless action with an optional parameterless guard.
 * CanExecuteChanged subscriptions go to CommandManager.RequerySuggested, so WPF decides when to
 * re-query.
 */
using System;
using System.Windows.Input;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.UI.Commands
{
    public class RelayCommand : ICommand
    {
        private readonly Action execute;

        private readonly Func<bool> canExecute;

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

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            execute.ThrowIfNull(nameof(execute));
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no guard the command is always enabled. The command parameter is never looked
            // at.
            return canExecute?.Invoke() ?? true;
        }

        public void Execute(object parameter)
        {
            // The parameter is ignored, so any bound CommandParameter has no effect.
            execute.Invoke();
        }
    }
}
