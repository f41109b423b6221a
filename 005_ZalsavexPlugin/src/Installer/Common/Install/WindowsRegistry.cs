using System;
using System.Diagnostics;
using System.IO;

using Microsoft.Extensions.Logging;
using Microsoft.Win32;
namespace Zalsavex.Plugin.Installer.Common.Install
{
    /// <summary>
    /// Accessors for the uninstall entry in the Windows Registry.
    /// </summary>
    public static class WindowsRegistry
    {
        /// <summary>
        /// Return the version of the installer from the Windows Registry.  This would include the build version at the end.  EX:(1.0.0.12345)
        /// This will automatically trim null characters as the C++ registry code will sometimes insert them
        /// as registry keys are stored as wchar_t in C++ and .NET uses char.
        /// </summary>
        /// <returns>Installer version, can return an empty string if there is an exception (no key found).</returns>
        public static string GetCurrentInstallerVersion(ILogger logger = null)
        {
            // C:\Program Files (x86)\Zalsavex Plugins\Zalsavex.Plugin.Installer.exe
            const string INSTALLER_VERSION_REGISTRY_KEY_PATH = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalsavexPluginsSetup";

            // Null here, or an empty value, falls through to deriving the version from the
            // executable's folder path.
            string installerVersion = null;
            try
            {
                // Returns null when the key or value is missing, without throwing. The catch
                // handles access or format errors.
                installerVersion = Registry.GetValue(INSTALLER_VERSION_REGISTRY_KEY_PATH, "DisplayVersion", null)?.ToString()?.TrimEnd('\0');
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.LogError(ex, "Installer is not installed.");
                }
            }
            // This check reads registry data only; the folder-name fallback below is used whenever
            // it fails.
            if (!string.IsNullOrEmpty(installerVersion))
            {
                return installerVersion;
            }

            // Retrieve the version from the current installation path instead.
            // Assumes the path is of format PluginInstllerName-X.X.X
            // If assumption proves incorrect, we can revert to retrieving full path.
            string versionFromPathName = Path.GetFileName(
                 Path.GetDirectoryName(
                     Path.GetDirectoryName(
                         Process.GetCurrentProcess().MainModule.FileName)));

            // Grab the characters after the first hyphen. We allow for the parent folder to contain a hyphen, though:
            int firstHypenIndex = versionFromPathName?.IndexOf('-') ?? 0;

            // An index of 0 means the name starts with a hyphen, and -1 means it has none. In
            // either case the full folder name is returned.
            if (versionFromPathName != null && firstHypenIndex > 0)
            {
                // For example, "Installer-1.2.3" returns "1.2.3", the part after the first
                // hyphen.
                versionFromPathName = versionFromPathName.Substring(firstHypenIndex + 1);
            }

            // Return name and replace if null:
            return versionFromPathName ?? string.Empty;
        }
    }
}
