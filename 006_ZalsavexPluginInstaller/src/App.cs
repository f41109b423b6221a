/*
 * Hosts the WPF application object. Exceptions that reach the UI dispatcher unhandled are logged.
 * On exit, the base exit handling runs first, then the optional callback that the startup code
 * assigns.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Zalsavex.Plugin.Installer
{
	using ILogger = Microsoft.Extensions.Logging.ILogger;

	public partial class App : Application
	{
		public Action? OnExitAction { get; set; }

		public App()
		{
            DispatcherUnhandledException += App_DispatcherUnhandledException;
		}

		protected override void OnExit(ExitEventArgs e)
		{
			base.OnExit(e);

			this.OnExitAction?.Invoke();
		}

		private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			logger.LogError(e.Exception, "An dispatcher unhandled exception occurs.");
		}

        private static readonly ILogger logger = Program.Telemetry.GetCurrentClassLogger();
    }
}
