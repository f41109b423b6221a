/*
 * Holds the main window's state: the plugin list and scanner taken from Program, the current step
 * and one Next command. On the welcome view, Next hands the plugin list to the scanner to install.
 * It then makes a FinishedViewModel the current step, announces the change and calls its
 * OnAppearing. After that, Next is forwarded to that step.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Installer.Common.Install.Utilities;
using Zalsavex.Plugin.Installer.Interfaces;
using Zalsavex.Plugin.Installer.Commands;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace Zalsavex.Plugin.Installer.ViewModels
{
	using ILogger = Microsoft.Extensions.Logging.ILogger;

	/// <summary>
	/// Steps the main window through its views: the welcome view lists the installable plugins
	/// (CurrentStep is null); Next installs the checked ones and shows the finished view.
	/// </summary>
	public class MainWindowViewModel : INotifyPropertyChanged
	{
		private readonly AppAndPluginScanner appAndPluginScanner;

		public event PropertyChangedEventHandler? PropertyChanged;

		public List<SupportedAppModel> InstallablePlugins { get; }
		public IStepViewModel? CurrentStep { get; private set; }
		public ICommand GoNextCommand { get; }

		public MainWindowViewModel()
			: this(Program.SetupState.InstallablePlugins, Program.AppAndPluginScanner)
		{
		}

		internal MainWindowViewModel(List<SupportedAppModel> installablePlugins, AppAndPluginScanner appAndPluginScanner)
		{
			InstallablePlugins = installablePlugins;
			this.appAndPluginScanner = appAndPluginScanner;
			// With no step, the command is enabled; once a step exists, its CanGoNext decides,
			// read again whenever WPF requeries.
			GoNextCommand = new RelayCommand(OnGoNext, () => CurrentStep?.CanGoNext ?? true);
		}

		private void OnGoNext()
		{
			if (CurrentStep != null)
			{
				CurrentStep.OnGoNext();
				return;
			}

			logger.LogDebug("MainWindowViewModel: installing the selected plugins.");
			// A failure reaches only the log through this callback; the finished view follows
			// either way.
			appAndPluginScanner.InstallSelectedPlugins(InstallablePlugins, (generalName, versionString) =>
				logger.LogError("Installation stopped at {GeneralName} {VersionString}.", generalName, versionString));

			CurrentStep = new FinishedViewModel();
			// The private setter raises nothing, so the view learns of the new step only from this
			// call.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentStep)));
			CurrentStep.OnAppearing();
		}

		private static readonly ILogger logger = Program.Telemetry.GetCurrentClassLogger();
	}
}
