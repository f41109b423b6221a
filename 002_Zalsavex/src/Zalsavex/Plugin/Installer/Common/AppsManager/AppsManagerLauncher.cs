/*
 * Starts the installer apps manager executable with a single verb argument, Cleanup or
 * FullUninstall, and returns the started process to the caller. The executable path comes from the
 * provider's current version path, and the working directory from its apps root. The process runs
 * hidden, with no window and with its output and error streams redirected.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Zalsavex.Plugin.Installer.Common.AppsManager
{
    public class AppsManagerLauncher
    {
        #region Private Fields

        private readonly ILogger logger;

        #endregion

        #region Constructors

        public AppsManagerLauncher(ILogger logger)
        {
            this.logger = logger;
        }

        #endregion

        #region Public Methods

        public Process Cleanup(IAppsDirectoryProvider appsDirectoryPathProvider)
        {
            return RunWithArguments("Cleanup", appsDirectoryPathProvider);
        }

        public Process FullUninstall(IAppsDirectoryProvider appsDirectoryPathProvider)
        {
            return RunWithArguments("FullUninstall", appsDirectoryPathProvider);
        }

        #endregion

        #region Private Methods

        private Process RunWithArguments(string arguments, IAppsDirectoryProvider appsDirectoryPathProvider)
        {
            var processStartInfo = CreateProcessStartInfo(arguments, appsDirectoryPathProvider);
            logger.LogDebug("Finishing app installation. Running: {FileName} {Arguments}", processStartInfo.FileName, arguments);

            // We don't log the output for now.
            Process process = Process.Start(processStartInfo);
            // Process.Start can return null without throwing; that null is logged and handed back,
            // while a failure to start the file throws out of this method instead.
            if (process == null)
            {
                logger.LogError("Failed to launch.");
            }
            else
            {
                logger.LogInformation("Successfully launched.");
            }

            return process;
        }

        private static ProcessStartInfo CreateProcessStartInfo(string arguments, IAppsDirectoryProvider appsDirectoryPathProvider)
        {
            // The executable is found under the versioned path, while the process starts in the
            // unversioned apps root.
            var path = CommonPaths.GetInstallerAppsManagerPath(appsDirectoryPathProvider.GetCurrentVersion());
            var workingDirectory = appsDirectoryPathProvider.GetAppsRoot();

            return CreateProcessStartInfo(path, arguments, workingDirectory);
        }

        private static ProcessStartInfo CreateProcessStartInfo(string fileName, string arguments, string workingDirectory = "")
        {
            // Redirecting standard output and error requires UseShellExecute to be false, so that
            // setting and the redirects must change together.
            return new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false, // Don't set to true! Will re-launch Rhino, etc.
                WindowStyle = ProcessWindowStyle.Hidden,
                ErrorDialog = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workingDirectory,
            };
        }

        #endregion
    }
}
