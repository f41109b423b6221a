/*
 * Scans the immediate subdirectories of one apps directory, offers each to every handler in an
 * AppHandlerList, and keeps the models that a handler both matches and reports as installable.
 * Install and uninstall then take those models back and call the handler stored in each model's
 * AppHandler. Before installing, a DUPLICATES folder beside the plugin source folder, if present,
 * is used to restore deduplicated files. The tracer may be null, so every span call is
 * null-conditional.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using OpenTelemetry.Trace;
using Zalsavex.Plugin.Installer.Common.Install.Interfaces;
using Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers;
using Zalsavex.Plugin.Installer.Common.Install.Models;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
  //  Iterate through the "apps" directory.
  //  Find matching directories -- those that have an App plug-in installer.
  //  Get a list of those available plug-ins.

  public sealed class AppAndPluginScanner
  {
    private readonly Microsoft.Extensions.Logging.ILogger logger;
    private readonly Tracer tracer;
    /// <summary>
    /// Built once per scanner; the order of its Handlers decides the order in which models for one
    /// directory are added.
    /// </summary>
    private readonly AppHandlerList appHandlerList;
    private readonly string _appsPath = "";

    public AppAndPluginScanner(string appsPath, Tracer tracer, ILoggerFactory loggerFactory,
                                Microsoft.Extensions.Logging.ILogger logger)
    {
      this.logger = logger;
      this.tracer = tracer;
      appHandlerList = new AppHandlerList(loggerFactory);

      // A null path fails here in the constructor instead of later inside
      // Directory.GetDirectories.
      _appsPath = appsPath ?? throw new ArgumentNullException(nameof(appsPath));
    }

    public List<SupportedAppModel> SearchForInstallablePlugins()
    {
      using var span = tracer?.StartActiveSpan("SearchForInstallablePlugins", SpanKind.Internal);

      var potentialPlugins = new List<SupportedAppModel>();

      logger.LogInformation("Searching for installable App Plugins: {AppsPath}.", _appsPath);
      // Not recursive: only direct children are checked, and a missing path makes this call throw.
      var directories = Directory.GetDirectories(_appsPath);
      foreach(string directory in directories) {
        // There is no break after a match, so a directory matched by two handlers yields two
        // models.
        foreach(var handler in appHandlerList.Handlers) {
          // Does this directory contain an app plugin?
          var supportedApp = handler.IsDirectoryMatchToThisHandler(directory);

          if (supportedApp != null) {
            // The returned model is kept rather than supportedApp because the handler can fill in
            // the target path; the AutoCAD handler sets AppPluginPath on the same instance.
            var installableApp = handler.IsInstallable(supportedApp);
            if (installableApp != null) {
                potentialPlugins.Add(installableApp);
            }
          }
        }
      }

      span?.SetAttribute("found_apps.count", potentialPlugins.Count);
      span?.SetAttribute("found_apps", potentialPlugins.Select(a => $"{a.GeneralName} {a.VersionString}").ToArray());

      return potentialPlugins;
    }


    public void InstallSelectedPlugins(List<SupportedAppModel> apps, Action<string, string> onInstallFailure)
    {
      using var span = tracer?.StartActiveSpan("InstallSelectedPlugins", SpanKind.Internal);

      logger.LogInformation("InstallSelectedPlugins: starting");

      if (apps == null) {
        span?.SetStatus(Status.Error.WithDescription("Failed to install, apps list is not set."));

        logger.LogError("Apps is not set.");
        return;
      }

      // Unchecked models and those without a handler are skipped without any log entry. The query
      // is lazy and is enumerated three times below, so the filter runs again each time.
      var installableApps = apps.Where(a => a.IsChecked && a.AppHandler != null);

      span?.SetAttribute("apps.count", apps.Count);
      span?.SetAttribute("apps", apps.Select(a => $"{a.GeneralName} {a.VersionString}").ToArray());
      span?.SetAttribute("apps_to_install.count", installableApps.Count());
      span?.SetAttribute("apps_to_install", installableApps.Select(a => $"{a.GeneralName} {a.VersionString}").ToArray());

      foreach(var app in installableApps) {
        // Did we include separate duplicate files?
        var duplicatesPath = GetDuplicatesPathFromAppPath(app.PluginRootPath);
        // GetDuplicatesPathFromAppPath throws when PluginRootPath is a root directory, and nothing
        // here catches it.
        if (string.IsNullOrEmpty(duplicatesPath)) {
          logger.LogDebug("No DUPLICATES folder found, skipping.");
        }
        else {
          logger.LogDebug("Reconstituting duplicate files for: {GeneralName}", app.GeneralName);
          var reconstituter = new DuplicateFileReconstituter(logger);
          // Runs before InstallPlugin so the handler registers files that already have their
          // original names and data. A missing .DUP file throws and ends the loop.
          reconstituter.RestoreDuplicates(app.PluginRootPath, duplicatesPath);
        }

        span?.AddEvent($"Install {app.GeneralName} {app.VersionString}");
        logger.LogInformation("Installing: {GeneralName}", app.GeneralName);
        var isInstalled = app.AppHandler.InstallPlugin(app);
        logger.LogInformation("Install result: {IsInstalled} for {GeneralName}", isInstalled, app.GeneralName);

        // The first failure stops the loop, so later apps are never attempted. The callback
        // receives only the failed app's name and version.
        if (!isInstalled) {
          span?.SetStatus(Status.Error.WithDescription($"Failed to install {app.GeneralName} {app.VersionString}"));
          logger.LogError("Failed to install {GeneralName} {VersionString}", app.GeneralName, app.VersionString);
          onInstallFailure?.Invoke(app.GeneralName, app.VersionString);
          return;
        }
      }
    }

    public void UninstallAllPlugins(List<SupportedAppModel> apps, Action<string, string> onUninstallFailure)
    {
      // This check comes before the span is started, so a null list records no span.
      if (apps == null) {
        logger.LogError("Apps is not set.");
        return;
      }

      using var span = tracer?.StartActiveSpan("UninstallAllPlugins", SpanKind.Internal);

      span?.SetAttribute("apps.count", apps.Count);
      span?.SetAttribute("apps", apps.Select(a => $"{a.GeneralName} {a.VersionString}").ToArray());

      logger.LogInformation("UninstallAllPlugins: starting");

      foreach(SupportedAppModel app in apps) {
        span?.AddEvent($"Uninstalling {app.GeneralName}");
        logger.LogInformation("UninstallAllPlugins: Uninstalling {GeneralName}", app.GeneralName);

        // Comparing with true counts both a missing handler and a false result as failure.
        // Failures do not stop the loop, so the callback can fire once per app.
        if(app.AppHandler?.UninstallPlugin(app) != true) {
          span?.AddEvent($"Uninstall failed for {app.GeneralName} {app.VersionString}");
          span?.SetStatus(Status.Error);

          logger.LogError("Uninstall failed for: {GeneralName} {VersionString}", app.GeneralName, app.VersionString);
          onUninstallFailure?.Invoke(app.GeneralName, app.VersionString);
        }
        else {
          span?.AddEvent($"Uninstall succeeded for {app.GeneralName}");
          logger.LogInformation("UninstallAllPlugins: Uninstall succeeded for {GeneralName}", app.GeneralName);
        }
      }
    }


    private static string GetDuplicatesPathFromAppPath(string appPath)
    {
      string parentPath = Directory.GetParent(appPath)?.FullName ??
                          throw new InvalidOperationException($"ERROR: {appPath} is a root directory and has no parent.");
      // DUPLICATES is a sibling of the plugin folder; for example apps\AutocadPlugin2023 gives
      // apps\DUPLICATES. The method returns null when that folder is absent.
      string searchPath = Path.Combine(parentPath, "DUPLICATES");
      if(Directory.Exists(searchPath))
        return searchPath;

      return null;
    }
  }
}
