using System.Windows.Input;

namespace Zalsavex.Plugin.Installer.Interfaces
{
	/// <summary>
	/// One page of the installer. The main window calls OnAppearing when the page is shown and
	/// OnGoBack/OnGoNext when the user leaves it.
	/// </summary>
	public interface IStepViewModel
	{
		ICommand GoNextCommand { get; }
		bool CanGoBack { get; }
		bool CanGoNext { get; }
		bool CanFinish { get; }
		void OnAppearing();
		void OnGoBack();
		void OnGoNext();
	}
}
