/*
 * Extension helpers that run an ICommand only when its CanExecute allows it. They can also find a
 * command by property name on an owner object before running it.
 */
using System.Windows.Input;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;

namespace Zalsavex.Plugin.UI.Commands
{
    public static class CommandExtensions
    {

        #region Public Methods

        public static void ExecuteIfCan(this ICommand command)
        {
            // Passes a null parameter, which typed commands cast to TParam.
            command.ExecuteIfCan(null);
        }

        public static void ExecuteIfCan(this ICommand command, object parameter)
        {
            // If CanExecute returns false, the call does nothing and reports nothing back.
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }

        public static void TryExecuteCommandIfCan(this object owner, string commandName)
        {
            var command = owner.GetPropertyValue<ICommand>(commandName);
            // When the lookup yields null, nothing runs and no error is raised, so a misspelled
            // property name fails silently.
            if (command == null)
            {
                return;
            }
            command.ExecuteIfCan();
        }

        public static void TryExecuteCommandIfCan(this object owner, string commandName, object parameter)
        {
            var command = owner.GetPropertyValue<ICommand>(commandName);
            if (command == null)
            {
                return;
            }
            command.ExecuteIfCan(parameter);
        }

        #endregion
    }
}
