using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Installer.Common.Install.Interfaces;
using Zalsavex.Plugin.Installer.Common.Install.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
    /// <summary>
    /// Scans the Zalsavex plugins AppInstallMap directory folder for app installable plugins
    /// using the handlers defined in the AppHandlerList class.
    /// </summary>
    public sealed class AppAndPluginScanner
    {
        /// <summary>
        /// Scans the apps folder with each handler in AppHandlerList, then installs or uninstalls
        /// the matched apps.
        /// </summary>
        private readonly ILogger logger;
        readonly AppSpecificHandlers.AppHandlerList appHandlerList;

        // A string path for the version of the installer default 'AppInstallMap' 
        // to search for valid app plugins to install.
        private readonly string _appsPath;

        public AppAndPluginScanner(string appsPath, ILoggerFactory loggerFactory, ILogger logger)
        {
            this.logger = logger;
            this.appHandlerList = new AppSpecificHandlers.AppHandlerList(loggerFactory);

            // Rejects a null apps path at construction, so the search never starts with no root.
            _appsPath = appsPath.ThrowIfNull(nameof(appsPath));
        }

        /// <summary>
        /// Scans the specified directory for supported installable app plugins by matching contained directories to the default AppInstallMap
        /// and then checking plugins match and then returning the versions as a list.
        /// </summary>
        /// <returns>Returns a list of supported app plugins if they are able to be found in the current installer AppInstallMap directory folder.</returns>
        public List<SupportedAppModel> SearchForInstallablePlugins()
        {
            List<SupportedAppModel> appsToInstall = new();

            logger.LogInformation("Searching for installable App Plugins: {AppsPath}.", _appsPath);

            // Loop through each directory, look for directories that match supported "AppInstallHandler" plugin folders:
            // Example structure is: base 'AppInstallMap' -> depth 'Revit' -> depth 'Revit2021' -> depth '<build here>'
            // The directory depth variable defines how many depths under the 'AppInstallMap' we are and then can check
            // the Nth depth directory to determine if this is a "Revit" etc to differentiate plugins.
            // This can support future apps.
            foreach (string directory in Directory.GetDirectories(_appsPath))
            {
                // Every handler is tried on every directory. If two handlers accept the same
                // folder, it is added twice.
                foreach (var handler in appHandlerList.Handlers)
                {
                    var supportedApp = handler.IsDirectoryMatchToThisHandler(directory);
                    if (supportedApp != null)
                    {
                        // A handler returns null to reject an app. Only non-null models end up in
                        // the result list.
                        var installableApp = handler.IsInstallable(supportedApp);
                        if (installableApp != null)
                        {
                            appsToInstall.Add(installableApp);
                        }
                    }
                }
            }

            return appsToInstall;
        }

        public void InstallSelectedPlugins(List<SupportedAppModel> apps, Action<string, string> onInstallFailure)
        {
            logger.LogInformation("InstallSelectedPlugins: starting");

            // A null list is logged and ignored. Nothing is installed, and nothing is uninstalled.
            if (apps is null)
            {
                logger.LogError(message: "Apps is not set.");
                return;
            }

            // Install:
            var toInstall = apps.Where((a) => a.IsChecked && a.AppHandler != null);
            // Duplicates are restored before each install, because the handler copies files from
            // PluginRootPath.
            foreach (var item in toInstall)
            {
                // The DUPLICATES store is a sibling of the plugin root, not inside it.
                var duplicatesFolderPath = GetDuplicatesPathFromAppPath(item.PluginRootPath);
                if (string.IsNullOrEmpty(duplicatesFolderPath))
                {
                    logger.LogDebug(message: "No DUPLICATES folder found, skipping.");
                }
                else
                {
                    logger.LogDebug(message: "Reconstituting duplicate files for: {GeneralName}", item.GeneralName);
                    DuplicateFileReconstituter duplicateFileReconstituter = new DuplicateFileReconstituter(logger);
                    duplicateFileReconstituter.RestoreDuplicates(item.PluginRootPath, duplicatesFolderPath);
                }
                logger.LogInformation(message: "Installing: {GeneralName}", item.GeneralName);
                bool isInstalled = item.AppHandler.InstallPlugin(item);
                logger.LogInformation(message: "Install result: {IsInstalled} for {GeneralName}", isInstalled, item.GeneralName);
                // The first failure stops the remaining installs. The uninstall pass for unchecked
                // apps below still runs.
                if (!isInstalled)
                {
                    logger.LogError(message: "Failed to install {GeneralName} {VersionString}", item.GeneralName, item.VersionString);
                    onInstallFailure?.Invoke(item.GeneralName, item.VersionString);

                    // We need to stop the install loop and not move on to the next item.
                    break;
                }
            }

            // Ensure all other plugins that are "unchecked" are uninstalled.
            UninstallAllPlugins(apps.Where((a) => !a.IsChecked && a.AppHandler != null).ToList(), (_, _) => { });
        }

        /// <summary>
        /// Every item is attempted, and a failure does not stop the loop. Items without a handler
        /// count as failures.
        /// </summary>
        public void UninstallAllPlugins(List<SupportedAppModel> apps, Action<string, string> onUninstallFailure)
        {
            if (apps is null)
            {
                logger.LogError(message: "Apps is not set.");
                return;
            }

            logger.LogInformation(message: "UninstallAllPlugins: starting");

            foreach (var item in apps)
            {
                logger.LogInformation(message: "UninstallAllPlugins: Uninstalling {GeneralName}", item.GeneralName);

                // Uninstall if possible:
                if (item.AppHandler?.UninstallPlugin(item) != true)
                {
                    logger.LogError(message: "Uninstall failed for: {GeneralName} {VersionString}", item.GeneralName, item.VersionString);
                    // Call error handler if provided.
                    onUninstallFailure?.Invoke(item.GeneralName, item.VersionString);
                }
                else
                {
                    logger.LogInformation(message: "UninstallAllPlugins: Uninstall succeeded for {GeneralName}", item.GeneralName);
                }
            }
        }

        /// <summary>
        /// Returns null when no DUPLICATES folder exists beside the app path. Throws if the path is
        /// a root.
        /// </summary>
        private static string GetDuplicatesPathFromAppPath(string appPath)
        {
            DirectoryInfo parent = Directory.GetParent(appPath) ?? throw new InvalidOperationException("ERROR: " + appPath + " is a root directory and has no parent.");
            string duplicatesPath = Path.Combine(parent.FullName, "DUPLICATES");

            return Directory.Exists(duplicatesPath) ? duplicatesPath : null;
        }
    }
}
