/*
 * Shared names, paths and settings used by the installer, its apps manager and their telemetry.
 * CommonConstants holds compile-time strings: directory and file names, plugin prefixes, registry
 * paths, OTLP exporter settings and the default NLog layout. CommonPaths combines some of these
 * with per-user special folders and the temp path into full paths, computed once when the class is
 * first used. It also builds the apps manager executable path for a given root.
 */
using System;
using System.IO;

namespace Zalsavex.Plugin.Installer.Common
{
  public static class CommonConstants
  {
    public const string ZalsavexUppercase = "ZALSAVEX";
    public const string Setup = "Setup";

    public const string ExeExtension = ".exe";

    public const string InstallationDirectoryName = "ZalsavexPluginsSetup";
    public const string AppsRootDirectoryName = "ZalsavexPlugins";

    public const string RevitPluginPrefix = "RevitPlugin";
    public const string RhinoPluginPrefix = "RhinoPlugin";

    public const string ZalsavexRevitAddinFilename = "ZalsavexRevit.addin";
    /// <summary>
    /// Element path inside the Revit .addin XML file that leads to the Assembly element.
    /// </summary>
    public const string ZalsavexRevitAddinAssemblyXmlPath = "/RevitAddIns/AddIn/Assembly";

    public const string RhinoPluginGuid = "4011e1c4-e614-4c56-b45c-25303c5bf01b";
    /// <summary>
    /// Format string with two slots. {0} is followed by .0, so it takes a major version number, and
    /// {1} becomes the last segment under Plug-Ins.
    /// </summary>
    public const string RhinoRegistryPluginsPath = @"HKEY_CURRENT_USER\Software\McNeel\Rhinoceros\{0}.0\Plug-Ins\{1}";
    public const string InstallerUninstallRegistryPath = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalsavexPluginsSetup";

    /// <summary>
    /// Sits under the roaming ApplicationData folder, unlike AppsRoot and InstallationPath, which
    /// sit under LocalApplicationData.
    /// </summary>
    public static string RevitAddinsPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins");

    /// <summary>
    /// Used with the headers below by all three OTLP exporters set up in SimpleTelemetry, for logs,
    /// metrics and traces.
    /// </summary>
    public const string TelemetryNewRelicEndpoint = "https://otlp.nr-data.net:4317";
    public const string TelemetryNewRelicHeaders = "api-key=YOUR_API_KEY";
    /// <summary>
    /// SimpleTelemetry uses this layout for its file target only when no NLog config file exists in
    /// the logs directory.
    /// </summary>
    public const string DefaultNLogLayout = "${longdate} [${threadid:padding=2}] ${level:uppercase=true:padding=-5} ${logger} - ${message:withexception=true}";
    public const string NLogConfigFileName = "NLog.config";

    public const string AppsManagerTelemetryServiceName = "zalsavex-installer-apps-manager";
    public const string InstallerTelemetryServiceName = "zalsavex-installer";

    public const string AppsManagerLogFileName = "ZalsavexPluginsInstallerAppsManager.log";
    public const string InstallerLogFileName = "ZalsavexPluginsInstaller.log";
    public const string AppsManagerTelemetryTextFileName = "InstallerTelemetryTextFile.log";

    public const string AppsConfigurationFileName = "apps.json";
    public const string AppsManagerExecutableName = "InstallerAppsManager";
    public const string AppsManagerCleanupArgument = "Cleanup";
    public const string AppsManagerFullUninstallArgument = "FullUninstall";
  }

  public static class CommonPaths
  {
    public static readonly string AppsRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CommonConstants.AppsRootDirectoryName);
    public static readonly string AppsConfig = Path.Combine(AppsRoot, CommonConstants.AppsConfigurationFileName);

    /// <summary>
    /// Resolves to the temp folder plus ZALSAVEX\Setup.
    /// </summary>
    public static readonly string InstallerTempDirectoryPath = Path.Combine(Path.GetTempPath(), CommonConstants.ZalsavexUppercase, CommonConstants.Setup);
    public static readonly string InstallationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CommonConstants.InstallationDirectoryName);

    public static string GetInstallerAppsManagerPath(string rootPath)
    {
      // For example, a root of C:\Apps gives
      // C:\Apps\InstallerAppsManager\InstallerAppsManager.exe, because the executable sits inside
      // a folder of the same name.
      return Path.Combine(rootPath, CommonConstants.AppsManagerExecutableName, $"{CommonConstants.AppsManagerExecutableName}{CommonConstants.ExeExtension}");
    }
  }
}
