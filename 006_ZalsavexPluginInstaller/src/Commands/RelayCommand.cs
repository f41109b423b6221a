using System;
using System.Windows.Input;

namespace Zalsavex.Plugin.Installer.Commands
{
	/// <summary>
	/// The installer's step command. WPF asks CanExecute again whenever CommandManager suggests a
	/// requery, so a bound button subscribes to CanExecuteChanged without error.
	/// </summary>
	public class RelayCommand : ICommand
	{
		private readonly Action execute;
		private readonly Func<bool>? canExecute;

		public event EventHandler? CanExecuteChanged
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

		public RelayCommand(Action execute, Func<bool>? canExecute = null)
		{
			this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
			this.canExecute = canExecute;
		}

		/// <summary>
		/// The parameter is ignored; a missing predicate means always allowed.
		/// </summary>
		public bool CanExecute(object? parameter)
		{
			return canExecute?.Invoke() ?? true;
		}

		/// <summary>
		/// The parameter is ignored.
		/// </summary>
		public void Execute(object? parameter)
		{
			execute.Invoke();
		}
	}
}
