/*
 * Recognizes the plugin manager folder during a scan and, on install, registers a per-user URL
 * protocol under HKEY_CURRENT_USER Software\Classes. The protocol's open command launches
 * ZalsavexPluginManager.exe from the plugin root and passes the URL as its argument. The scanner
 * calls IsDirectoryMatchToThisHandler, then IsInstallable, and later InstallPlugin or
 * UninstallPlugin on the model they return. Uninstall deletes the protocol key tree and an Auth
 * folder under the local app data Temp directory. Both install and uninstall log a failure and
 * return false instead of throwing.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

using Zalsavex.Plugin.Installer.Common.Install.Interfaces;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Installer.Common.Install.Utilities;
using Zalsavex.Plugin.Resources;

using System;
using System.IO;

namespace Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers
{
    /// <summary>
    /// Handles the Plugin Manager application plugin installation.
    /// </summary>
    public sealed class PluginManagerAppHandler : IAppHandler
    {
        private readonly ILogger logger;

        public PluginManagerAppHandler(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Returns null for any folder that doesn't match, which tells the scanner to move on to
        /// the next handler.
        /// </summary>
        public SupportedAppModel IsDirectoryMatchToThisHandler(string directory)
        {
            string folderName = Path.GetFileName(directory);
            // The files are listed before the name is checked, so a directory that cannot be read
            // throws here even when its name would not match.
            string[] potentialExecutables = Directory.GetFiles(directory, "*ZalsavexPluginManager.exe");
            // A folder matches only when it is named exactly ZalsavexPluginManager and contains a
            // file ending in ZalsavexPluginManager.exe.
            if (folderName == "ZalsavexPluginManager" && potentialExecutables.Length > 0)
            {
                logger.LogInformation("Found an installable plugin for PluginManager");
                // No version is given, so Version stays 0 and VersionString stays empty. IsChecked
                // defaults to true, so the plugin is installed unless the user unchecks it.
                return new SupportedAppModel(
                    generalName: "PluginManager",
                    isVisible: false,
                    pluginRootPath: directory,
                    appHandler: this);
            }
            return null;
        }

        public SupportedAppModel IsInstallable(SupportedAppModel potentialApp)
        {
            if (potentialApp is null)
            {
                return null;
            }
            logger.LogInformation("Found matching PluginManager");
            // The plugin is used where it sits, so the app plugin path is the same root that the
            // registry command points at.
            potentialApp.AppPluginPath = potentialApp.PluginRootPath;
            return potentialApp;
        }

        public bool InstallPlugin(SupportedAppModel app)
        {
            if (app is null)
            {
                logger.LogError(message: "SupportedAppModel is null.");
                return false;
            }

            logger.LogInformation("PluginManager install plugin handler called for {AppGeneralName}", app.GeneralName);

            // Any registry failure becomes a false return, and that makes the scanner's install
            // loop stop before the remaining items.
            try
            {
                //Register the protocol globally with the plugin manager
                RegisterProtocol(Constants.ProtocolHandler_Protocol, app.PluginRootPath);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error running protocol handler installer.");
                return false;
            }
            return true;
        }

        public bool UninstallPlugin(SupportedAppModel app)
        {
            if (app is null)
            {
                logger.LogError(message: "SupportedAppModel is null.");
                return false;
            }

            logger.LogInformation("PluginManager uninstall plugin handler called for {GeneralName}", app.GeneralName);

            // Both steps share one try block, so if unregistering throws, the Auth folder is left
            // in place.
            try
            {
                //Unregister the protocol when being upgraded
                UnregisterProtocol(Constants.ProtocolHandler_Protocol);

                //Delete temporary files needed for communication. 
                string tmpPendingAuthorizationDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "ZALSAVEX", "Auth");
                if (Directory.Exists(tmpPendingAuthorizationDirectory))
                {
                    Directory.Delete(tmpPendingAuthorizationDirectory, true);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex,"Error running protocol handler uninstaller for {GeneralName} with cause:", app.GeneralName);
                return false;
            }
            return true;
        }

        private static void RegisterProtocol(string protocolName, string pluginPath)
        {
            // CreateSubKey opens the key when it already exists, so reinstalling overwrites the
            // values instead of failing.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{protocolName}"))
            {
                // An empty value name sets the key's default value. The "URL:" default and the
                // empty "URL Protocol" value mark the key as a URL protocol for Windows.
                key.SetValue(string.Empty, @"URL:" + protocolName);
                key.SetValue("URL Protocol", string.Empty);

                using (RegistryKey icon = key.CreateSubKey("DefaultIcon"))
                {
                    // The ",1" suffix picks the icon at index 1 inside the executable.
                    icon.SetValue(string.Empty, $@"{pluginPath}\ZalsavexPluginManager.exe,1");
                }
                using (RegistryKey command = key.CreateSubKey(@"shell\open\command"))
                {
                    // Example: with root C:\P the command is "C:\P\ZalsavexPluginManager.exe"
                    // "%1". The quotes keep paths with spaces intact, and %1 receives the full
                    // URL.
                    command.SetValue(string.Empty, "\"" + $@"{pluginPath}\ZalsavexPluginManager.exe" + "\"" + " \"%1\"");
                }
            }
        }

        private static void UnregisterProtocol(string protocolName)
        {
            // Checking that the key exists first avoids DeleteSubKeyTree throwing on a missing
            // key, so uninstalling succeeds even when nothing was registered.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{protocolName}", true))
            {
                if (key != null)
                {
                    Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{protocolName}");
                }
            }
        }
    }
}
