using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Utilities;

/// <summary>
/// Launches the AppsManager helper process.
/// </summary>
public sealed class AppsManagerLauncher
{
    private const string AppsRootDirectoryName = "ZalsavexPlugins";
    private const string AppsManagerExecutableName = "InstallerAppsManager";
    private const string CleanupArgument = "Cleanup";
    private readonly ILogger logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="AppsManagerLauncher"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <exception cref="ArgumentNullException">logger is null.</exception>
    public AppsManagerLauncher(ILogger logger)
    {
        this.logger = logger.ThrowIfNull();
    }

    /// <summary>
    /// Starts the AppsManager process for cleanup.
    /// </summary>
    /// <param name="currentVersionAppsPath">The current version apps path.</param>
    /// <returns>The started process, or null when no process was started.</returns>
    public Process? Cleanup(string currentVersionAppsPath)
    {
        if (string.IsNullOrWhiteSpace(currentVersionAppsPath))
        {
            logger.LogError("AppsManager cleanup skipped; current version apps path is empty.");
            return null;
        }

        // The executable is expected at
        // <currentVersionAppsPath>\InstallerAppsManager\InstallerAppsManager.exe.
        var pluginInstallationAppsRootPath = Path.Combine(currentVersionAppsPath, AppsManagerExecutableName);
        var managerExecutablePath = Path.Combine(pluginInstallationAppsRootPath, AppsManagerExecutableName + ".exe");
        // The process runs with %LocalAppData%\ZalsavexPlugins as its working directory, independent
        // of the installed version folder.
        var appsManagerWorkingDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppsRootDirectoryName);
        logger.LogDebug(
            "Running unused versions cleanup. {FileName} {Arguments}.",
            managerExecutablePath,
            CleanupArgument);

        if (!File.Exists(managerExecutablePath))
        {
            logger.LogError("AppsManager does not exist at {FileName}.", managerExecutablePath);
            return default;
        }

        // Runs hidden with no window or error dialog, and its output streams are redirected.
        var processInfo = new ProcessStartInfo(managerExecutablePath, CleanupArgument)
        {
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden,
            ErrorDialog = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = appsManagerWorkingDirectory
        };
        // The process is not awaited. The returned Process belongs to the caller, and cleanup
        // continues after this method returns.
        var process = Process.Start(processInfo);
        if (process is null)
        {
            logger.LogError("Failed to launch AppsManager cleanup.");
            return process;
        }

        logger.LogInformation("Successfully launched AppsManager cleanup.");
        return process;
    }
}
