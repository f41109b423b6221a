using Zalsavex.Plugin.Installer.ViewModels;
using System.Windows;

namespace Zalsavex.Plugin.Installer
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			// Builds the XAML tree; the view model is attached afterwards.
			this.InitializeComponent();

			// Assign the ViewModel to the DataContext
			this.DataContext = new MainWindowViewModel();
		}
	}
}
