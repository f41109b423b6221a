/*
 * Final wizard step. When it appears, it rewrites DisplayVersion under the current user's
 * uninstall registry key to the installer's version. Its next command shuts the application down,
 * which runs the exit callback set in Program.Main. Going back is never offered.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zalsavex.Plugin.Installer.Commands;
using Zalsavex.Plugin.Installer.Interfaces;
using System;
using System.Windows;
using System.Windows.Input;

namespace Zalsavex.Plugin.Installer.ViewModels
{
	using ILogger = Microsoft.Extensions.Logging.ILogger;

	public class FinishedViewModel : IStepViewModel
    {
        public ICommand GoNextCommand { get; }
		public bool CanGoBack => false; // Back from the final window is not applicable
		public bool CanGoNext => true; // Can close/open; always true on the final pane.
		public bool CanFinish => true; // Can close/open; always true
		public FinishedViewModel()
		{
			// The can-execute check reads CanGoNext, which is always true, so the command is never
			// disabled.
			GoNextCommand = new RelayCommand(OnGoNext, () => CanGoNext);
		}
		public void OnAppearing()
		{
			logger.LogDebug("FinishedViewModel OnAppearing() event handler triggered.");
			UpdateRegistryWithCurrentVersion();
		}
		public void OnGoBack()
		{
			logger.LogDebug("FinishedViewModel OnGoBack() event handler triggered.");
		}
		public void OnGoNext()
		{
			logger.LogDebug("FinishedViewModel OnGoNext() event handler triggered.");
			logger.LogDebug("Requesting shutdown of this installer...");
			// Shutdown ends the dispatcher loop and raises App.OnExit, which runs the apps cleanup
			// unless an uninstall was requested.
			Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			Application.Current.Shutdown();
			logger.LogDebug("Shutdown requested.");
		}

		public void UpdateRegistryWithCurrentVersion()
		{
			logger.LogDebug("FinishedViewModel UpdateRegistryWithCurrentVersion() entered.");

			string registryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalsavexPluginsSetup";
			try
			{
				// The key is opened for writing. It is null when the key is absent, and then
				// nothing is created.
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true))
				{
					if (key != null)
					{
						logger.LogDebug("UpdateRegistryWithCurrentVersion: found key");

						object? value = key.GetValue("DisplayVersion");
						// Only an existing DisplayVersion is overwritten. A key without that value
						// is left as it is rather than given one.
						if (value != null)
						{
							key.SetValue("DisplayVersion", Program.AppVersion);
							logger.LogDebug("UpdateRegistryWithCurrentVersion: DisplayVersion updated from {DisplayVersion} to {AppVersion}",
								value, Program.AppVersion);
						}
					}
					else
					{
						logger.LogDebug("UpdateRegistryWithCurrentVersion: key does not exist.");
					}
				}
			}
			catch (UnauthorizedAccessException)
			{
				logger.LogError("UpdateRegistryWithCurrentVersion: Access denied");
			}
			catch (Exception ex)
			{
				logger.LogError(ex, "UpdateRegistryWithCurrentVersion.");
			}
		}

        private static readonly ILogger logger = Program.Telemetry.GetCurrentClassLogger();
    }
}
