/*
 * Recognises unpacked Rhino plugin folders and installs them by writing plugin registration values
 * under the current user's Rhinoceros registry node for the matching version. A folder name such
 * as RhinoPlugin8 yields version 8. IsInstallable confirms that Rhino 8.0 has an install entry
 * under HKLM and sets the per-user Plug-ins folder as AppPluginPath. InstallPlugin then writes the
 * values, pointing FileName at the versioned DLL in the plugin folder, and uninstalling deletes
 * the whole plugin subkey for that version. Registry paths use the one-decimal form of the
 * version, while DLL names use the raw version string.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zalsavex.Plugin.Installer.Common.Install.Interfaces;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Resources;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers
{
    /// <summary>
    /// Zalsavex Plugin Handler for Rhino. Adds specfic registry entries to Rhino's HKCU Rhinoceros Plugins Node.
    /// </summary>
    internal sealed class RhinoAppHandler : IAppHandler
    {
        readonly Microsoft.Extensions.Logging.ILogger logger;

        public RhinoAppHandler(Microsoft.Extensions.Logging.ILogger logger)
        {
            this.logger = logger;
        }

        public SupportedAppModel? IsDirectoryMatchToThisHandler(string directory)
        {
            // Unanchored and needing only one digit, so RhinoPlugin8 gives "8" and RhinoPlugin7.5
            // gives "7.5"; unlike the Revit handler, no file inside the folder is checked.
            Regex pluginRegex = new("RhinoPlugin(\\d{1,}(\\.\\d+)?)");
            var potentialMatch = pluginRegex.Match(Path.GetFileName(directory));
            if (potentialMatch.Success)
            {
                var versionString = potentialMatch.Groups[1].Value;
                var version = float.Parse(versionString, System.Globalization.CultureInfo.InvariantCulture);
                logger.LogInformation("Found an installable plugin for Rhino version {AppVersionString}", versionString);
                return new SupportedAppModel("Rhino " + versionString, versionString, version, true, true, directory, "", this);
            }

            logger.LogDebug("Did not find a Rhino RegEx match for directory: {Directory}", directory);
            return null;
        }

        public SupportedAppModel? IsInstallable(SupportedAppModel potentialApp)
        {
            // The path is built before the install check but stored only when Rhino is found; for
            // version 8 it ends in Rhinoceros\8.0\Plug-ins under the expanded %APPDATA%.
            var appPluginPath = Environment.ExpandEnvironmentVariables(@"%APPDATA%\McNeel\Rhinoceros\" + VersionToMinorMajorString(potentialApp.Version) + @"\Plug-ins");

            if (!IsRhinoInstalled(potentialApp.Version))
            {
                logger.LogInformation("Did not find a matching Rhino EXE for version {VersionString}", potentialApp.VersionString);
                return null;
            }
            else
            {
                logger.LogInformation("Found matching Rhino version {VersionString}", potentialApp.VersionString);
                potentialApp.AppPluginPath = appPluginPath;
                return potentialApp;
            }
        }

        /// <summary>
        /// Installs a pre-downloaded/pre-unzipped plugin into the app's space.
        /// </summary>
        /// <param name="app">App model.</param>
        /// <returns>True if install is successful.</returns>
        public bool InstallPlugin(SupportedAppModel app)
        {
            logger.LogInformation("Rhino install plugin handler called for {GeneralName}", app.GeneralName);
            // Registry.SetValue takes a full path starting at HKEY_CURRENT_USER and creates any
            // missing keys along it; for version 8 the key is Rhinoceros\8.0\Plug-Ins followed by
            // the plugin ID.
            var registryKeyPath = @"HKEY_CURRENT_USER\Software\McNeel\Rhinoceros\" + VersionToMinorMajorString(app.Version) + @"\Plug-Ins\" + Constants.RhinoPluginID;

            try
            {
                // RegPath stores the same full key path prefixed with two backslashes.
                Registry.SetValue(registryKeyPath, "RegPath", @"\\" + registryKeyPath, RegistryValueKind.String);
                // Null constants are replaced by empty strings, since SetValue rejects a null
                // value.
                Registry.SetValue(registryKeyPath, "Address", Constants.RhinoPluginRegistry_Address ?? "", RegistryValueKind.String);
                Registry.SetValue(registryKeyPath, "Country", Constants.RhinoPluginRegistry_Country ?? "", RegistryValueKind.String);
                Registry.SetValue(registryKeyPath, "EMail", Constants.RhinoPluginRegistry_EMail ?? "", RegistryValueKind.String);
                // F0 formats the version with no decimals, so version 8 gives the base name
                // followed by ".v8".
                Registry.SetValue(registryKeyPath, "EnglishName", String.Format("{0}.v{1:F0}", Constants.RhinoPluginRegistry_EnglishNameBase, app.Version), RegistryValueKind.String);
                Registry.SetValue(registryKeyPath, "Name", String.Format("{0}.v{1:F0}", Constants.RhinoPluginRegistry_NameBase, app.Version), RegistryValueKind.String);
                Registry.SetValue(registryKeyPath, "Organization", Constants.RhinoPluginRegistry_Organization ?? "", RegistryValueKind.String);
                Registry.SetValue(registryKeyPath, "WebSite", Constants.RhinoPluginRegistry_WebSite ?? "", RegistryValueKind.String);
                // The DLL name uses the raw version string, for example
                // "Zalsavex.Plugin.Rhino8.dll", not the "8.0" form used in the key path.
                Registry.SetValue(registryKeyPath, "FileName", app.PluginRootPath + "\\Zalsavex.Plugin.Rhino" + app.VersionString + ".dll", RegistryValueKind.String);

                // The same FileName is written again in a PlugIn subkey below the plugin key; if
                // this last step fails, the error log shows the PlugIn path.
                registryKeyPath = registryKeyPath + @"\PlugIn";
                Registry.SetValue(registryKeyPath, "FileName", app.PluginRootPath + "\\Zalsavex.Plugin.Rhino" + app.VersionString + ".dll", RegistryValueKind.String);
                logger.LogDebug("All done with Registry.");
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error setting registry key: {RegistryKeyPath} with cause:", registryKeyPath);
                return false;
            }
            logger.LogInformation("Rhino install plugin handler finished.");
            return true;
        }

        /// <summary>
        /// Uninstalls the plugin from an app.
        /// </summary>
        /// <param name="app">App to be modified.</param>
        /// <returns>True if the uninstall is found to be successful.</returns>
        public bool UninstallPlugin(SupportedAppModel app)
        {
            logger.LogInformation("Rhino install plugin handler called for {GeneralName}", app.GeneralName);
            // Remove the Zalsavex Rhino subKey for this version.
            var rhinoSubKeyPath = "Software\\McNeel\\Rhinoceros\\" + VersionToMinorMajorString(app.Version) + "\\Plug-Ins\\" + Constants.RhinoPluginID;

            try
            {
                RegistryKey? rootKey = Registry.CurrentUser; // Have to open from HKCU from Microsoft.Win32.Registry.
                // The key is opened only to test that it exists; DeleteSubKeyTree throws for an
                // absent key, so a missing key is treated as already uninstalled.
                RegistryKey? subZalsavexRhino = rootKey.OpenSubKey(rhinoSubKeyPath, true);
                if (subZalsavexRhino != null)
                {
                    logger.LogDebug("Rhino deleting registry subkey tree: {RegistryKeyPath}", rhinoSubKeyPath);
                    rootKey.DeleteSubKeyTree(rhinoSubKeyPath);
                    subZalsavexRhino.Close();
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "Error removing registry key: HKCU\\{RegistryKeyPath} with cause:", rhinoSubKeyPath);
                return false;
            }
            logger.LogInformation("Uninstall complete for {GeneralName}", app.GeneralName);
            return true;
        }

        /// <summary>
        /// Rhino counts as installed only when HKLM has an Install key for the one-decimal version
        /// and that key holds a non-empty string Path value; the path itself is not checked on
        /// disk.
        /// </summary>
        public bool IsRhinoInstalled(float version)
        {
            var registryKeyPath = $@"Software\McNeel\Rhinoceros\{VersionToMinorMajorString(version)}\Install";
            using RegistryKey? rhinoInstallSubkey = Registry.LocalMachine.OpenSubKey(registryKeyPath);

            if (rhinoInstallSubkey is null)
            {
                logger.LogInformation("IsRhinoExePresent() found a null registry key at {KeyPath}", registryKeyPath);
                return false;
            }
            else
            {
                // A Path value of another registry type becomes null through the as cast and
                // counts as not installed.
                string? rhinoPath = rhinoInstallSubkey.GetValue("Path") as string;

                if (rhinoPath is not null && !string.IsNullOrEmpty(rhinoPath))
                {
                    logger.LogDebug("IsRhinoExePresent() attempting rhinoPath {RhinoPath}", rhinoPath);
                    return true;
                }
                else
                {
                    logger.LogInformation("IsRhinoExePresent() failed to convert ExePath value to valid rhinoPath");
                    return false;
                }
            }
        }

        /// <summary>
        /// F1 with the invariant culture gives one decimal and a dot, so 8 becomes "8.0" and 7.5
        /// stays "7.5" regardless of locale.
        /// </summary>
        private static string VersionToMinorMajorString(float version) => version.ToString("F1", System.Globalization.CultureInfo.InvariantCulture);
    }
}
