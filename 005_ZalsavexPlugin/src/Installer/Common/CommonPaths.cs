/*
 * Builds the per-user folder and file locations the installer uses from the names in
 * CommonConstants, under local application data and the temp folder. The static fields are
 * computed once when the class is first used, so later changes to the environment do not reach
 * them.
 */
using System;
using System.IO;

namespace Zalsavex.Plugin.Installer.Common
{
    public static class CommonPaths
    {
        /// <summary>
        /// The folder and exe names are literals that match AppsManagerExecutableName plus
        /// ExeExtension; changing those constants does not change this path.
        /// </summary>
        public static string GetInstallerAppsManagerPath(string rootPath)
        {
            return Path.Combine(rootPath, "InstallerAppsManager", "InstallerAppsManager.exe");
        }

        public static readonly String AppsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CommonConstants.AppsRootDirectoryName);

        public static readonly String AppsConfig = Path.Combine(AppsRoot, CommonConstants.AppsConfigurationFileName);

        /// <summary>
        /// Built on the current user's temp folder: %TEMP%\ZALSAVEX\Setup.
        /// </summary>
        public static readonly String InstallerTempDirectoryPath = Path.Combine(
            Path.GetTempPath(), CommonConstants.ZalsavexUppercase, CommonConstants.Setup);

        public static readonly String InstallationPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CommonConstants.InstallationDirectoryName);
    }
}
