/*
 * Runs the installable-plugin scan once, when the object is constructed, and keeps the result in
 * InstallablePlugins. If the provider is missing or its current apps directory doesn't exist, it
 * logs an error and sets an empty list instead of throwing.
 */
using Microsoft.Extensions.Logging;

using Zalsavex.Plugin.Installer.Common.AppsManager;
using Zalsavex.Plugin.Installer.Common.Install.Models;

using System.Collections.Generic;
using System.IO;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
    public class SetupState
    {
        public List<SupportedAppModel> InstallablePlugins { get; private set; }

        public SetupState(IAppsDirectoryProvider appsDirectoryProvider, ILoggerFactory loggerFactory, ILogger logger)
        {
            if (appsDirectoryProvider is null)
            {
                logger.LogError(message: "Apps directories provider is not set.");
                InstallablePlugins = new();
                return;
            }

            string pluginsAppsPath = appsDirectoryProvider.GetCurrentVersion();
            if (Directory.Exists(pluginsAppsPath)==false)
            {
                logger.LogError(message: "Can't access installer's 'apps' directory tree.");
                InstallablePlugins = new();
                return;
            }
            // The scanner receives the factory so it can create a logger for each handler, and it
            // also gets its own typed logger.
            AppAndPluginScanner pluginScanner = new AppAndPluginScanner(pluginsAppsPath, loggerFactory, loggerFactory.CreateLogger<AppAndPluginScanner>());

            logger.LogDebug(message: "SetupState() calling SearchForInstallablePlugins.");
            // Find what we can install:
            InstallablePlugins = pluginScanner.SearchForInstallablePlugins();
        }
    }
}
