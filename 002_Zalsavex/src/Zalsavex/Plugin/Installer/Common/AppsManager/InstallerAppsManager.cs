/*
 * Reads a single command-line argument, sets up telemetry logging in the installer temp folder,
 * builds a directory provider from the recorded current apps path, and dispatches to Cleanup or
 * FullUninstall. Each branch counts failures instead of throwing, so one folder that cannot be
 * removed does not stop the rest, and any failure count above zero becomes exit code 1. Cleanup
 * walks the subfolders of the apps root and deletes every one except the current version.
 * FullUninstall first fills the static InstalledTargetApps list with the installed Revit versions,
 * then uninstalls the plugins and finally deletes the whole apps root.
 */
using Autodesk.RevitAddIns;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.Install.Utilities;
using Zalsavex.Plugin.Installer.Common.Telemetry;
using System;
using System.IO;
using System.Linq;

namespace Zalsavex.Plugin.Installer.Common.AppsManager
{
    /// <summary>
    /// The program AppsManagerLauncher starts from the current version's apps folder, with the apps
    /// root as working directory: "Cleanup" deletes the version folders other than the current one,
    /// "FullUninstall" uninstalls the plugins from every host found and removes the apps root.
    /// </summary>
    public static class InstallerAppsManager
    {
        #region Public Methods

        public static int Main(string[] args)
        {
            // Telemetry is created first so that even a rejected argument is logged, and its
            // logger factory is passed on to FullUninstall.
            var telemetry = new SimpleTelemetry(
                serviceName: CommonConstants.AppsManagerTelemetryServiceName,
                serviceVersion: typeof(InstallerAppsManager).Assembly.GetName().Version!.ToString(),
                logsPath: CommonPaths.InstallerTempDirectoryPath,
                logFileName: CommonConstants.AppsManagerLogFileName,
                telemetryLogLevel: LogLevel.Information,
                fileLogLogLevel: LogLevel.Information);
            var logger = telemetry.GetLogger(typeof(InstallerAppsManager));
            // The handler only logs the exception object; it does not stop an unhandled exception
            // from ending the process.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => logger.LogError(e.ExceptionObject as Exception, "An unhandled exception occurs.");

            // Any argument count other than exactly one gives an empty string, which falls to the
            // default branch, so two arguments are rejected even when the first is valid.
            var argument = args.Length == 1 ? args[0] : string.Empty;
            logger.LogInformation("Installer apps manager started: {Argument}.", argument);
            var appsRoot = CommonPaths.AppsRoot;
            // With no recorded current apps path the provider gets an empty string, and
            // Directory.Exists of an empty string is false, so Cleanup then skips.
            var appsDirectoryProvider = new DefaultAppsDirectoryProvider(AppsManagerConfiguration.GetCurrentAppsPath(appsRoot) ?? string.Empty);

            switch (argument)
            {
                case CommonConstants.AppsManagerCleanupArgument:
                    return Cleanup(appsDirectoryProvider, AppsManagerConfiguration.IsMoveAppsRequested(appsRoot), logger);
                case CommonConstants.AppsManagerFullUninstallArgument:
                    return FullUninstall(appsDirectoryProvider, telemetry.CurrentLoggerFactory, logger);
                default:
                    // All arguments are logged joined by spaces, and the usage text goes to
                    // standard error.
                    logger.LogError("Unknown or missing argument: {Arguments}.", string.Join(" ", args));
                    Console.Error.WriteLine($"Usage: {CommonConstants.AppsManagerExecutableName} {CommonConstants.AppsManagerCleanupArgument}|{CommonConstants.AppsManagerFullUninstallArgument}");
                    return 1;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Keeps the current version folder; while a move is pending, or with no current folder,
        /// nothing is deleted.
        /// </summary>
        private static int Cleanup(IAppsDirectoryProvider appsDirectoryProvider, bool isMoveAppsRequested, ILogger logger)
        {
            var current = appsDirectoryProvider.GetCurrentVersion();
            // A pending move or a missing current folder both return 0, so a skipped cleanup is
            // reported as a success.
            if (isMoveAppsRequested || !Directory.Exists(current))
            {
                logger.LogInformation("Cleanup skipped: move requested {IsMoveAppsRequested}, current apps {Current}.", isMoveAppsRequested, current);
                return 0;
            }

            var failures = 0;
            foreach (var directory in Directory.GetDirectories(appsDirectoryProvider.GetAppsRoot()))
            {
                // This is a path comparison rather than a string comparison: "." means the
                // subfolder is the current version folder itself.
                if (Path.GetRelativePath(current, directory) == ".")
                {
                    continue;
                }

                try
                {
                    // A recursive delete that fails partway can leave the folder partly emptied.
                    Directory.Delete(directory, true);
                    logger.LogInformation("Deleted unused apps {Directory}.", directory);
                }
                catch (Exception e)
                {
                    // A version still in use (its plugin loaded by a running host) stays until the next cleanup.
                    logger.LogError(e, "Failed to delete {Directory}.", directory);
                    failures++;
                }
            }

            // Two failed folders give exit code 1, the same as one.
            return failures == 0 ? 0 : 1;
        }

        private static int FullUninstall(IAppsDirectoryProvider appsDirectoryProvider, ILoggerFactory loggerFactory, ILogger logger)
        {
            // The hosts are found as the installer finds them.
            InstalledTargetApps.RevitVersions = RevitProductUtility.GetAllInstalledRevitProducts()
                .Where(p => p.Product == ProductType.Revit)
                .Select(p => p.Version.ToString())
                .ToList();
            // This is built after InstalledTargetApps is assigned, so anything it reads from that
            // static list sees the hosts just found.
            var installedPlugins = new SetupState(appsDirectoryProvider, loggerFactory, loggerFactory.CreateLogger<SetupState>()).InstallablePlugins;

            var failures = 0;
            // The callback ignores its arguments and counts each reported plugin failure. Plugins
            // are uninstalled before the root is deleted, because the scanner is given the current
            // version folder, which lies under that root.
            new AppAndPluginScanner(appsDirectoryProvider.GetCurrentVersion(), loggerFactory, loggerFactory.CreateLogger<AppAndPluginScanner>())
                .UninstallAllPlugins(installedPlugins, (_, _) => failures++);

            try
            {
                // Because of this existence check, a root that is already gone counts as a success
                // and is still logged as removed.
                if (Directory.Exists(appsDirectoryProvider.GetAppsRoot()))
                {
                    Directory.Delete(appsDirectoryProvider.GetAppsRoot(), true);
                }
                logger.LogInformation("Removed {AppsRoot}.", appsDirectoryProvider.GetAppsRoot());
            }
            catch (Exception e)
            {
                logger.LogError(e, "Failed to remove {AppsRoot}.", appsDirectoryProvider.GetAppsRoot());
                // A failed root removal is counted the same way as a failed plugin uninstall.
                failures++;
            }

            // For example, three plugin failures and a successful root removal still give exit
            // code 1.
            return failures == 0 ? 0 : 1;
        }

        #endregion
    }
}
