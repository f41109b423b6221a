using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using System;
using Microsoft.Win32;
using System.IO;
using System.Linq;
using Zalsavex.Plugin.Installer.Common.Install.Interfaces;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers
{
    /// <summary>
    /// Zalsavex Plugin Handler for the Plugin Manager. Registers the URL protocol handler under HKCU.
    /// </summary>
    public sealed class PluginManagerAppHandler : IAppHandler
    {
        readonly ILogger logger;

        public PluginManagerAppHandler(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Matches only a directory named exactly "ZalsavexPluginManager" that also holds a file
        /// ending in "ZalsavexPluginManager.exe". Version is 0 and the version string is empty
        /// because the protocol handler is not tied to an app version.
        /// </summary>
        public SupportedAppModel? IsDirectoryMatchToThisHandler(string directory)
        {
            var dirName = Path.GetFileName(directory);
            var exeFiles = Directory.GetFiles(directory, $"*ZalsavexPluginManager.exe");
            if (dirName == "ZalsavexPluginManager" && exeFiles.Length != 0)
            {
                logger.LogInformation($"Found an installable plugin for PluginManager");
                return new SupportedAppModel("PluginManager", "", 0, true, false, directory, "", this);
            }

            return null;
        }

        /// <summary>
        /// A non-null candidate is always accepted, because no host app has to be installed. The
        /// plugin path is the unzipped root itself, since the executable is run from there.
        /// </summary>
        public SupportedAppModel? IsInstallable(SupportedAppModel potentialApp)
        {
            if (potentialApp is null)
            {
                return null;
            }

            logger.LogInformation($"Found matching PluginManager");
            potentialApp.AppPluginPath = potentialApp.PluginRootPath;
            return potentialApp;
        }

        /// <summary>
        /// Installs a pre-downloaded / pre-unzipped plugin into the app's space.
        /// </summary>
        /// <param name="app">App model.</param>
        /// <returns>True if install is successful.</returns>
        public bool InstallPlugin(SupportedAppModel? app)
        {
            if (app is null)
            {
                this.logger.LogError("SupportedAppModel is null.");
                return false;
            }
            logger.LogInformation("PluginManager install plugin handler called for {AppGeneralName}", app.GeneralName);
            try
            {
                // Writes under HKCU only, so no elevation is needed. Calling this again overwrites
                // the same values, so reinstalling is idempotent.
                RegisterProtocol(Constants.ProtocolHandler_Protocol, app.PluginRootPath);
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error running protocol handler installer.");

                return false;
            }
            return true;
        }

        /// <summary>
        /// Uninstalls the plugin from an app.
        /// </summary>
        /// <param name="app">App to be modified.</param>
        /// <returns>True if the uninstall is found to be successful.</returns>
        public bool UninstallPlugin(SupportedAppModel? app)
        {
            if (app is null)
            {
                this.logger.LogError("SupportedAppModel is null.");
                return false;
            }
            logger.LogInformation("PluginManager uninstall plugin handler called for {GeneralName}", app.GeneralName);
            try
            {
                // The protocol is removed before the Auth folder is deleted. If the deletion
                // throws, the protocol is already gone but the method still returns false.
                UnregisterProtocol(Constants.ProtocolHandler_Protocol);
                // This is the per-user local app data Temp\ZALSAVEX\Auth folder, which is deleted
                // recursively.
                var authFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp", "ZALSAVEX", "Auth");
                if (Directory.Exists(authFolder))
                {
                    Directory.Delete(authFolder, true);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error running protocol handler uninstaller for {GeneralName} with cause:", app.GeneralName);
                return false;
            }

            return true;
        }



        /// <summary>
        /// Registers the URL protocol.
        /// </summary>
        /// <param name="protocolName">The protocol name</param>
        /// <param name="pluginPath">The directory holding the PluginManager executable</param>
        static void RegisterProtocol(string protocolName, string pluginPath)
        {
            // CreateSubKey opens the key if it already exists, so existing values are replaced
            // rather than duplicated.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + protocolName);

            key.SetValue(string.Empty, "URL:" + protocolName);
            // Windows treats a class key as a URL protocol only when an empty "URL Protocol" value
            // is present.
            key.SetValue("URL Protocol", string.Empty);

            using var defaultIcon = key.CreateSubKey(@"DefaultIcon");
            // ",1" selects the icon at index 1 inside the executable.
            defaultIcon.SetValue(string.Empty, pluginPath + "\\ZalsavexPluginManager.exe,1");

            using var commandKey = key.CreateSubKey(@"shell\open\command");
            // The quotes keep paths with spaces intact. %1 receives the full URL that was invoked,
            // for example "scheme:open?id=5".
            commandKey.SetValue(string.Empty, "\"" + pluginPath + "\\ZalsavexPluginManager.exe\" \"%1\"");
        }

        /// <summary>
        /// Unregisters the URL protocol.
        /// </summary>
        /// <param name="protocolName">The protocol name</param>
        static void UnregisterProtocol(string protocolName)
        {
            // The key is opened first because DeleteSubKeyTree throws when the key is missing.
            // This makes uninstall a no-op when the protocol was never registered.
            using var key = Registry.CurrentUser.OpenSubKey("Software\\Classes\\" + protocolName, true);
            if (key != null)
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + protocolName);
            }
        }


    }
}
