/*
 * Recognises unpacked Revit plugin folders and installs them by copying a .addin manifest into the
 * add-ins folder for the matching Revit version. IsDirectoryMatchToThisHandler builds a
 * SupportedAppModel from a folder name such as RevitPlugin2024. IsInstallable then checks that
 * version against the installed Revit versions and fills in the destination, which InstallPlugin
 * needs as AppPluginPath. Installing first rewrites the manifest inside the plugin folder so its
 * Assembly element points at the versioned DLL there, then copies it; uninstalling deletes only
 * the copied manifest.
 */
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.Install.Interfaces;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Installer.Common.Install.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers
{
    /// <summary>
    /// Zalsavex Plugin Handler for Revit. Adds conventional &lt; 2021 style .addin file to a specific revit folder.
    /// </summary>
    internal sealed class RevitAppHandler : IAppHandler
    {
        readonly ILogger logger;

        public RevitAppHandler(ILogger logger)
        {
            this.logger = logger;
        }

        public SupportedAppModel? IsDirectoryMatchToThisHandler(string directory)
        {
            // The pattern is not anchored, so it can match anywhere in the folder name; it needs
            // at least four digits with an optional decimal part, so RevitPlugin2024 gives group 1
            // "2024" and RevitPlugin2024.1 gives "2024.1".
            Regex pluginRegex = new("RevitPlugin(\\d{4,}(\\.\\d+)?)");
            var regexMatch = pluginRegex.Match(Path.GetFileName(directory));
            // A directory whose name matches is still rejected unless it holds a file ending in
            // "ZalsavexRevit.addin".
            var addInFiles = Directory.GetFiles(directory, $"*ZalsavexRevit.addin");
            if (regexMatch.Success && addInFiles.Length != 0)
            {
                var versionString = regexMatch.Groups[1].Value;
                // Parsing with the invariant culture keeps the dot as the decimal separator
                // whatever the machine's locale; the regex guarantees the text is numeric.
                var version = float.Parse(versionString, System.Globalization.CultureInfo.InvariantCulture);
                logger.LogInformation("Found an installable plugin for Revit version {AppVersionString}", versionString);
                return new SupportedAppModel("Revit " + versionString, versionString, version, true, true, directory, "", this);
            }

            return null;
        }

        public SupportedAppModel? IsInstallable(SupportedAppModel potentialApp)
        {
            // Looks the version up by "Revit" plus the version string, for example "Revit2024".
            var matchSystemApp = InstalledTargetApps.RevitVersions.Contains("Revit" + potentialApp.VersionString);
            if (matchSystemApp)
            {
                logger.LogInformation("Found matching Revit version {VersionString}.", potentialApp.VersionString);
                // For version 2024 the destination is a 2024 subfolder under the Revit add-ins
                // path.
                var appPluginPath = Path.Combine(CommonConstants.RevitAddinsPath, potentialApp.VersionString);
                potentialApp.AppPluginPath = appPluginPath;
                return potentialApp;
            }
            else
            {
                logger.LogInformation("Did not find a matching Revit version {VersionString}.", potentialApp.VersionString);

                return null;
            }
        }

        /// <summary>
        /// Installs a pre-downloaded/pre-unzipped plugin into the app's space.
        /// </summary>
        /// <param name="app">App model.</param>
        /// <returns>True if install is successful.</returns>
        public bool InstallPlugin(SupportedAppModel app)
        {
            logger.LogInformation("Revit Install Plugin handler called for {GeneralName}", app.GeneralName);
            try
            {
                logger.LogDebug("Editing .addin file for {GeneralName} to point to install directory", app.GeneralName);
                // The manifest is edited in the plugin folder before it is copied, so the copy
                // carries the rewritten Assembly path; a failed edit stops the install.
                if (!EditRevitAddinFileWithInstallPath(app.VersionString, app.PluginRootPath)) return false;

                var sourceFile = Path.Combine(app.PluginRootPath, "ZalsavexRevit.addin");
                logger.LogDebug("Creating Revit plugin directory if it doesn't already exist {AppPluginPath}...", app.AppPluginPath);
                Directory.CreateDirectory(app.AppPluginPath); // Automatically recurses if need-be.
                var destinationFile = Path.Combine(app.AppPluginPath, "ZalsavexRevit.addin");

                logger.LogDebug("Copying {SourceFile} to {DestFile}...", sourceFile, destinationFile);
                // Overwrite is allowed, so reinstalling replaces an earlier copy of the manifest.
                File.Copy(sourceFile, destinationFile, true);
                logger.LogDebug("Copy complete.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error installing from {PluginRootPath} to {AppPluginPath}.", app.PluginRootPath, app.AppPluginPath);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uninstalls the plugin from an app.
        /// </summary>
        /// <param name="app">App to be modified.</param>
        /// <returns>True if the uninstall is found to be successful.</returns>
        public bool UninstallPlugin(SupportedAppModel app)
        {
            logger.LogInformation("Revit Uninstall Plugin handler called for {GeneralName}.", app.GeneralName);
            var destinationFile = Path.Combine(app.AppPluginPath, "ZalsavexRevit.addin");

            try
            {
                logger.LogDebug("Deleting {DestFile}...", destinationFile);
                // File.Delete does not throw when the file is absent, so uninstalling a plugin
                // whose manifest was never copied still reports success.
                File.Delete(destinationFile);
                logger.LogDebug("Delete complete.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error deleting {DestFile}.", destinationFile);
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method sets the Assembly location in the Zalsavex addin file, referencing the Revit version.
        /// </summary>
        /// <param name="appVersionString"></param>
        /// <returns></returns>
        private bool EditRevitAddinFileWithInstallPath(string appVersionString, string directory)
        {
            try
            {
                XmlDocument document = new();
                document.Load(Path.Combine(directory, "ZalsavexRevit.addin"));
                // The XPath picks the first Assembly element anywhere in the manifest.
                XmlNode? nodeAssembly = document.SelectSingleNode("//Assembly");
                if (nodeAssembly is not null)
                {
                    // For version 2024 and plugin folder D, the text becomes D combined with
                    // Zalsavex.Plugin.Revit2024.dll.
                    nodeAssembly.InnerText = Path.Combine(directory, "Zalsavex.Plugin.Revit" + appVersionString + ".dll");
                }
                else
                {
                    // With no Assembly element the file is still saved unchanged and the method
                    // reports success.
                    logger.LogError("<Assembly> element not found in *.addin XML!");
                }
                document.Save(Path.Combine(directory, "ZalsavexRevit.addin"));
            }
            catch (Exception e)
            {
                logger.LogError(e, "Unable to edit Revit addin definition file.");
                return false;
            }

            return true;
        }
    }
}
