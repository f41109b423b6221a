/*
 * Runs the installer's startup by hand before any window exists. Velopack first handles its
 * install, update and uninstall hooks. Next, the packaged plugin apps are moved out of the install
 * folder into a versioned folder under the apps root, when a stored flag, the update marker
 * argument or a Velopack restart calls for it. The UI culture may then be forced and the installed
 * Revit versions are recorded. Finally the WPF App is created and given an exit callback that
 * cleans up through the apps manager unless an uninstall was requested. Shared services are
 * static, mostly lazy, and get their loggers from one telemetry instance.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common;
using Zalsavex.Plugin.Installer.Common.AppsManager;
using Zalsavex.Plugin.Installer.Common.Install.Resources;
using Zalsavex.Plugin.Installer.Common.Install.Utilities;
using Zalsavex.Plugin.Installer.Providers;
using Zalsavex.Plugin.Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using Velopack;
using Velopack.Locators;
using Autodesk.RevitAddIns;
using Zalsavex.Plugin.Installer.Common.Telemetry;

namespace Zalsavex.Plugin.Installer
{
	using ILogger = Microsoft.Extensions.Logging.ILogger;
	using UpdateManager = Velopack.UpdateManager;

	/// <summary>
	/// This class is a bit strange in that it manually creates the app and
	/// manually calls Run rather than allowing those to be handled transparently.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// Built during static initialization, ahead of Main, because the loggers here, in App and
		/// in FinishedViewModel all come from it. Both telemetry and the file log in the installer
		/// temp directory record Information and above.
		/// </summary>
		internal static readonly SimpleTelemetry Telemetry = new SimpleTelemetry(
			serviceName: "zalsavex-installer",
			serviceVersion: GetProductVersion(Assembly.GetEntryAssembly()!),
			logsPath: CommonPaths.InstallerTempDirectoryPath,
			logFileName: "ZalsavexPluginsInstaller.log",
			telemetryLogLevel: LogLevel.Information,
			fileLogLogLevel: LogLevel.Information);
		internal static readonly IAppsDirectoryProvider AppsDirectoryProvider = new AppsDirectoryProvider();

		/// <summary>
		/// Lazy, so the launcher is created only when first used, by the exit callback or the
		/// uninstall hook.
		/// </summary>
		private static readonly Lazy<AppsManagerLauncher> lazyAppsManagerLauncher =
			new Lazy<AppsManagerLauncher>(() =>
			new AppsManagerLauncher(Telemetry.GetLogger(typeof(AppsManagerLauncher))));

		/// <summary>
		/// Not readonly: Main assigns a fresh Lazy after the move step, so the first read of
		/// SetupState after that point builds a new instance.
		/// </summary>
		private static Lazy<SetupState> setupState = new Lazy<SetupState>(() => 
			new SetupState(AppsDirectoryProvider, Telemetry.CurrentLoggerFactory, Telemetry.GetLogger(typeof(SetupState))));
		/// <summary>
		/// The scanner is built with the apps version that the directory provider reports at the
		/// moment the factory runs.
		/// </summary>
		private static readonly Lazy<AppAndPluginScanner> appAndPluginScanner = new Lazy<AppAndPluginScanner>
			(() => new AppAndPluginScanner(AppsDirectoryProvider.GetCurrentVersion(), 
			Telemetry.CurrentLoggerFactory, Telemetry.GetLogger(typeof(AppAndPluginScanner))));

		internal static AppsManagerLauncher AppsManagerLauncher => lazyAppsManagerLauncher.Value;
		internal static SetupState SetupState => setupState.Value;
		/// <summary>
		/// This is a field initializer, not a property like the two above. Reading
		/// appAndPluginScanner.Value here builds the scanner during static initialization, before
		/// Main starts.
		/// </summary>
		internal static AppAndPluginScanner AppAndPluginScanner = appAndPluginScanner.Value;
		/// <summary>
		/// Same value the telemetry service version is built from, reused in FinishedViewModel for
		/// the registry DisplayVersion.
		/// </summary>
		internal static string AppVersion { get; } = GetProductVersion(Assembly.GetEntryAssembly()!);
		/// <summary>
		/// Set by the uninstall hook and read by the exit callback built in Main.
		/// </summary>
		internal static bool IsUninstallRequested { get; private set; }
		/// <summary>
		/// Set in Main from the result of MoveApps. It stays false when no move was attempted.
		/// </summary>
		internal static bool IsMoveAppsFailed { get; private set; }
		/// <summary>
		/// Command-line argument that makes Main treat this launch as the first run after an update
		/// and move the apps.
		/// </summary>
		internal const string UpdatedMarker = "zalsavex-plugins-updated";

		/// <summary>
		/// Assigned at the start of Main. Members reached from other paths call it with ?. so they
		/// skip logging while it is still null.
		/// </summary>
		private static ILogger logger;
		
		/// <summary>
		/// Takes the file's product version and drops any build metadata after '+', e.g.
		/// 2.0.1+build7 gives 2.0.1. When the file has no product version, it falls back to the
		/// assembly version.
		/// </summary>
		public static string GetProductVersion(Assembly assembly)
		{
			var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
			return fvi.ProductVersion?.Split('+')[0] ?? assembly.GetName().Version!.ToString();
		}

		/// <summary>
		/// WPF needs the UI thread to be single-threaded apartment, because Main creates and runs
		/// the App itself.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			// Must come first, since everything below, including the Velopack callbacks, logs
			// through it.
			logger = Program.Telemetry.GetCurrentClassLogger();
			logger.LogInformation("Zalsavex Plugins Setup started, version: {Version}.", AppVersion);
            // Logs exceptions from any thread that end the process; the handler cannot keep the
            // process alive.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

			logger.LogDebug("OnStartup: about to call Velopack");
			var velopackLogger = Telemetry.GetLogger(typeof(VelopackApp));
			// Captured by the OnRestarted callback during Run and read below to decide whether to
			// move the apps.
			bool restarted = false;
            // Velopack invokes the registered callbacks from Run. The install, update and
            // uninstall callbacks are the fast variants, invoked when Velopack launches the
            // process for those hooks.
            VelopackApp.Build()
				.OnFirstRun((SemanticVersion v) =>
				{
					logger.LogInformation("The first run of {Version} version.", v);
				})
				.OnRestarted((SemanticVersion v) =>
				{
					logger.LogInformation("Restarted {Version} version.", v);
					restarted = true;
				})
				.OnAfterInstallFastCallback(OnAppInstall)
				.OnAfterUpdateFastCallback(OnAppUpdate)
				.OnBeforeUninstallFastCallback(OnAppUninstall)
				.OnBeforeUpdateFastCallback((SemanticVersion v) =>
				{ 
					logger.LogDebug("Before update {Version} version.", v);
				})
				.SetLogger(new VelopackLogger(velopackLogger)).Run();

			// Skip(1) drops the executable path, leaving only the real arguments.
			var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
			var isUpdateFirstRun = args.Contains(UpdatedMarker);
			// The move runs if the updated marker is among the arguments, if the apps root
			// configuration still has the move flag set by OnAppInstall, or if Velopack reported a
			// restart.
			if ((isUpdateFirstRun || Common.AppsManager.AppsManagerConfiguration.IsMoveAppsRequested(AppsDirectoryProvider.GetAppsRoot())) | restarted)
			{
				IsMoveAppsFailed = !MoveApps();
			}

			EnsureOnlyOneRunningInstance();

			logger.LogDebug("OnStartup: ForceSpecificLocalizationCulture");
			// An empty result means either no culture was forced or the forced culture was
			// applied.
			var cultureErrorMessage = ForceSpecificLocalizationCulture();
			if (cultureErrorMessage != string.Empty)
			{
				logger.LogError("Failed to force specific localization culture: {ErrorMessage}.", cultureErrorMessage);
			}

			// Recorded before the App exists, so the views and view models see the list from their
			// first use.
			InstalledTargetApps.RevitVersions = GetInstalledRevitVersions();

			// Replaces the Lazy so that a SetupState created from here on sees the directory
			// layout left by the move step.
			setupState = new Lazy<SetupState>(() =>
				new SetupState(AppsDirectoryProvider, Telemetry.CurrentLoggerFactory, Telemetry.GetLogger(typeof(SetupState))));

			// This is the only time we should be instantiating the app ourselves
			global::Zalsavex.Plugin.Installer.App app = new global::Zalsavex.Plugin.Installer.App();
			// Runs from App.OnExit after WPF's own exit handling.
			app.OnExitAction = () =>
			{
				if (!IsUninstallRequested)
				{
					// Skipped after an uninstall, because OnAppUninstall has already run
					// FullUninstall.
					AppsManagerLauncher.Cleanup(AppsDirectoryProvider);
				}
			};
			// InitializeComponent sets the main window as the startup URI and loads App.xaml. Run
			// blocks until the application shuts down.
			app.InitializeComponent();
			app.Run();
		}

		private static bool MoveApps()
		{
			// The version Velopack reports for the installed package becomes the name of the
			// target folder under the apps root.
			string installerVersion = new UpdateManager(Common.Install.Resources.Constants.InstallerRepositoryURL).CurrentVersion!.ToString();
			string fullInstallationDirectory = CommonPaths.InstallationPath;
			return MoveApps(installerVersion, fullInstallationDirectory);
		}
		/// <summary>
		/// Moves installPath\current\apps to AppsRoot\installerVersion, e.g. version 3.1.0 targets
		/// AppsRoot\3.1.0. It returns false, after logging the cause, when the source is missing,
		/// the apps root is not writable, no free folder name is found, or the move fails.
		/// </summary>
		private static bool MoveApps(string installerVersion, string installPath)
		{
			var appsRoot = CommonPaths.AppsRoot;
			var oldAppsPath = Path.Combine(installPath, "current", "apps");
			var newVersionFolderPath = Path.Combine(appsRoot, installerVersion);

			if (!Directory.Exists(oldAppsPath))
			{
				logger?.LogError("The installation is broken, please reinstall app.");
				return false;
			}

			if (!Directory.Exists(appsRoot))
			{
				Directory.CreateDirectory(appsRoot);
			}

			try
			{
				// Writes and deletes a probe file, so a read-only apps root is caught before any
				// move is tried.
				var testFile = Path.Combine(appsRoot, ".writable");
				File.WriteAllText(testFile, string.Empty);
				File.Delete(testFile);
			}
			catch (Exception ex)
			{
				logger?.LogError(ex, "Writable check failed.");
				return false;
			}

			// An existing version folder is left untouched. Up to 10 names with an 8-character
			// random hex suffix are tried instead, e.g. 3.1.0-1a2b3c4d.
			if (Directory.Exists(newVersionFolderPath))
			{
				int maxAttempts = 10;
				int lenOfGuidChars = 8;
				bool foundNewName = false;
				for (int i = 0; i < maxAttempts; i++)
				{
					var gid = Guid.NewGuid().ToString("N").Substring(0, lenOfGuidChars);
					newVersionFolderPath = Path.Combine(appsRoot, installerVersion + "-" + gid);
					if (!Directory.Exists(newVersionFolderPath))
					{
						foundNewName = true;
						break;
					}
				}

				if (!foundNewName)
				{
					logger?.LogError("To many attempts to create folder for plugins, reinstall and cleanup required.");
					return false;
				}
			}

			try
			{
				bool moved = false;
				// Up to three attempts. When the first or second attempt fails with a sharing or
				// lock violation, or with access denied, the loop waits and tries again. A failure
				// on the third attempt, or an IOException of any other kind, is not caught here
				// and reaches the outer catch, which returns false.
				for (int attempt = 0; attempt < 3; attempt++)
				{
					try
					{
						Directory.Move(oldAppsPath, newVersionFolderPath);
						moved = true;
						logger?.LogInformation("Plugins moved successfully on attempt {Attempt}.", attempt + 1);
						break;
					}
					catch (IOException ex) when (IsFileLockedException(ex) && attempt < 2)
					{
						// The wait doubles each time: 200 ms after attempt 0, 400 ms after attempt
						// 1.
						int delayMs = 200 * (int)Math.Pow(2, attempt);
                        logger?.LogWarning(ex, "Directory.Move failed on attempt {Attempt}/{MaxRetries} due to file lock. " +
                            "Retrying in {DelayMs}ms...", attempt + 1, 3, delayMs);
						System.Threading.Thread.Sleep(delayMs);
					}
					catch (UnauthorizedAccessException ex) when (attempt < 2)
					{
						int delayMs = 200 * (int)Math.Pow(2, attempt);
						logger?.LogWarning(ex, "Directory.Move failed on attempt {Attempt}/{MaxRetries} due to access denied. " +
							"Retrying in {DelayMs}ms...", attempt + 1, 3, delayMs);
						System.Threading.Thread.Sleep(delayMs);
					}
				}

				if (!moved)
				{
                    logger?.LogWarning("Directory.Move failed after {MaxRetries} attempts. Falling back to copy operation.", 3);
					Common.IO.Utilities.CopyDirectory(oldAppsPath, newVersionFolderPath, true);
                    logger?.LogInformation("Plugins copied successfully.");
				}

				// Clears the move flag and records the version and the folder used, so the flag
				// check in Main no longer triggers a move for this install.
				Common.AppsManager.AppsManagerConfiguration.SetIsMoveAppsRequested(appsRoot, isMoveAppsRequested: false, installerVersion, newVersionFolderPath);
				logger?.LogInformation("Plugins {VersionedDirectoryName} installed.", installerVersion);
			}
			catch (Exception ex)
			{
				logger?.LogError(ex, "Failed to move plugins, plugin files can be in use by other unknown process.");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs as a Velopack install hook. It only creates the apps root and sets the move flag
		/// with an empty version and path. The move itself happens on the next normal launch, in
		/// Main.
		/// </summary>
		private static void OnAppInstall(SemanticVersion semanticVersion)
		{
			logger?.LogInformation("On Zalsavex installer install.");
			var appsRoot = CommonPaths.AppsRoot;
			if (!Directory.Exists(appsRoot))
			{
				Directory.CreateDirectory(appsRoot);
			}
			Common.AppsManager.AppsManagerConfiguration.SetIsMoveAppsRequested(appsRoot, isMoveAppsRequested: true, version: string.Empty, appsVersionedPath: string.Empty);
		}

		private static void OnAppUpdate(SemanticVersion version)
		{
			logger?.LogInformation("OnAppUpdate: entered");
		}
		/// <summary>
		/// The flag is set before FullUninstall, so if the exit callback runs it does not also call
		/// Cleanup.
		/// </summary>
		private static void OnAppUninstall(SemanticVersion version)
		{
			logger?.LogInformation("OnAppUninstall");
			IsUninstallRequested = true;
			AppsManagerLauncher.FullUninstall(AppsDirectoryProvider);
			logger?.LogInformation("OnAppUninstall: finished");
		}
		/// <summary>
		/// Reads ZALSAVEX_FORCE_CULTURE. "invariant" matches in any case; otherwise it must be a
		/// culture name. An unknown name returns a message and leaves the UI culture unchanged.
		/// Only the current thread is affected.
		/// </summary>
		private static string ForceSpecificLocalizationCulture()
        {
			string? forcedCultureName = Environment.GetEnvironmentVariable("ZALSAVEX_FORCE_CULTURE");
			if (!string.IsNullOrEmpty(forcedCultureName))
			{
				if (string.Equals(forcedCultureName, "invariant", StringComparison.OrdinalIgnoreCase))
				{
					System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
				}
				else
				{
					try
					{
						System.Threading.Thread.CurrentThread.CurrentUICulture =
							System.Globalization.CultureInfo.GetCultureInfo(forcedCultureName);
					}
					catch (Exception)
					{
						return ErrorMessages.EnvironmentVariable_InvalidForceCulture + ": " + forcedCultureName;
					}
				}
			}
			return string.Empty;
		}

		private static void EnsureOnlyOneRunningInstance()
		{
			logger?.LogInformation("EnsureOnlyOneRunningInstance: entered");
		}

		/// <summary>
		/// Checks whether the current Windows identity is in the built-in Administrators role.
		/// Under UAC, a non-elevated token of an admin user reports false.
		/// </summary>
		private bool IsRunningAsAdministrator()
		{
			var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
			var principal = new System.Security.Principal.WindowsPrincipal(identity);
			return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// Starts PowerShell, which relaunches this executable through RunAs, and then shuts the
		/// current application down. When the executable path cannot be found, it only logs.
		/// </summary>
		private static void ElevateAndRestart()
		{
			// Path to the current executable.
			string moduleFileName = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
			if (string.IsNullOrEmpty(moduleFileName))
			{
				logger?.LogError("Unable to determine the path to the current executable.");
				return;
			}

			// Single quotes in the path are doubled for PowerShell's single-quoted string, e.g.
			// C:\Tools\it's\setup.exe becomes 'C:\Tools\it''s\setup.exe'.
			System.Diagnostics.ProcessStartInfo procInfo = new System.Diagnostics.ProcessStartInfo()
			{
				// PowerShell will produce a UAC prompt asking for elevation
				FileName = @"powershell",
				Verb = "runas",
				Arguments = $@"-Command Start-Process '{moduleFileName.Replace("'", "''")}' -Verb RunAs",
				UseShellExecute = false,
				CreateNoWindow = true
			};

			try
			{
				logger?.LogDebug("ElevateAndRestart: starting a new elevated version of this process...");
				System.Diagnostics.Process.Start(procInfo);

				logger?.LogDebug("ElevateAndRestart: requesting shutdown of this non-elevated process...");
				Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
				// Shutdown ends the dispatcher loop, so app.Run in Main returns and OnExit runs
				// the exit callback.
				Application.Current.Shutdown();
				logger?.LogDebug("ElevateAndRestart: shutdown requested.");
			}
			catch (Exception ex)
			{
				logger?.LogError(ex, "Failed to elevate privileges. Please run the application as an administrator.");
				MessageBox.Show("Failed to elevate privileges. Please run this ALMETIA Plugin installer application as an administrator.");
			}
		}

		/// <summary>
		/// ExceptionObject is typed as object, so only values that are Exceptions are logged.
		/// </summary>
		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			if (e.ExceptionObject is Exception ex)
			{
				logger?.LogError(ex, "An unhandled exception occurs.");
			}
		}

		/// <summary>
		/// The product list is read once, when this method is called. The filter and the projection
		/// are deferred and run each time the result is enumerated.
		/// </summary>
		private static IEnumerable<string> GetInstalledRevitVersions()
        {
            return RevitProductUtility.GetAllInstalledRevitProducts()
                .Where(p => p.Product == ProductType.Revit)
                .Select(p => p.Version.ToString());
        }

		/// <summary>
		/// These HRESULTs carry the Win32 codes under the 0x8007 Win32 facility prefix. unchecked
		/// lets values above int.MaxValue be held as negative ints, which match
		/// IOException.HResult.
		/// </summary>
		private static bool IsFileLockedException(IOException ex)
		{
			int hr = ex.HResult;
			const int ERROR_SHARING_VIOLATION = unchecked((int)0x80070020);
			const int ERROR_LOCK_VIOLATION = unchecked((int)0x80070021);
			return hr == ERROR_SHARING_VIOLATION || hr == ERROR_LOCK_VIOLATION;
		}
	}
}
