/*
 * Checks the release feed for a newer installer version. It first runs the apps manager cleanup,
 * then asks Velopack through a locator fixed to the installation path. It returns the newer
 * version, or null when the feed offers nothing newer.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.AppsManager;
using Zalsavex.Plugin.Installer.Common.Locators;
using Velopack;

namespace Zalsavex.Plugin.Installer.Common.Updates
{
  public class ZalsavexUpdateManager
  {
    private readonly ILogger logger;
    private readonly string releaseFeedUrl;
    private readonly SemanticVersion currentVersion;
    private readonly IAppsDirectoryProvider appsDirectoryProvider;

    public ZalsavexUpdateManager(
      string releaseFeedUrl, SemanticVersion currentVersion, IAppsDirectoryProvider appsDirectoryProvider, ILogger logger)
    {
      this.logger = logger;
      this.releaseFeedUrl = releaseFeedUrl;
      this.currentVersion = currentVersion;
      this.appsDirectoryProvider = appsDirectoryProvider;
    }

    public async Task<SemanticVersion> CheckForUpdatesAsync()
    {
      logger.LogDebug("Check for updates.");

      try
      {
        var appsManagerLauncher = new AppsManagerLauncher(logger);
        appsManagerLauncher.Cleanup(appsDirectoryProvider);
      }
      catch (System.Exception exception)
      {
        // Cleanup failures are logged and swallowed so that the update check still runs.
        // Exceptions from the check itself are not caught here.
        logger.LogError(exception, "Failed to cleanup abandoned or unused apps data.");
      }

      var locator = new ZalsavexWindowsVelopackLocator(currentVersion, logger);
      var manager = new UpdateManager(releaseFeedUrl, null, locator);

      var updateInfo = await manager.CheckForUpdatesAsync();
      var latestVersion = updateInfo?.TargetFullRelease.Version ?? currentVersion;

      // For example, a current version of 1.2.0 with a feed target of 1.3.0 returns 1.3.0. With no
      // update info, the value falls back to the current version, which is not greater, so null is
      // returned.
      return latestVersion > currentVersion ? latestVersion : null;
    }
  }
}
