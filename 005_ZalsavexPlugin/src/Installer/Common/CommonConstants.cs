/*
 * Holds the fixed names, file names, registry key paths, telemetry service names and command
 * arguments shared by the installer and its apps manager, plus one computed path to the per-user
 * Revit add-ins folder. Other classes combine these values, so changing one here changes every
 * path, registry key or log name built from it.
 */
using System;
using System.IO;

namespace Zalsavex.Plugin.Installer.Common
{
    public static class CommonConstants
    {
        public const String ZalsavexUppercase = "ZALSAVEX";
        public const String Setup = "Setup";
        public const String ExeExtension = ".exe";
        public const String InstallationDirectoryName = "ZalsavexPluginsSetup";
        public const String AppsRootDirectoryName = "ZalsavexPlugins";
        public const String RevitPluginPrefix = "RevitPlugin";
        public const String RhinoPluginPrefix = "RhinoPlugin";
        public const String ZalsavexRevitAddinFilename = "ZalsavexRevit.addin";
        /// <summary>
        /// XPath that selects the Assembly element inside the .addin XML manifest; it matches only
        /// that exact element nesting from the document root.
        /// </summary>
        public const String ZalsavexRevitAddinAssemblyXmlPath = "/RevitAddIns/AddIn/Assembly";
        public const String RhinoPluginGuid = "4011e1c4-e614-4c56-b45c-25303c5bf01b";
        /// <summary>
        /// Composite format string with two placeholders for String.Format; the first is followed
        /// by a literal ".0", so passing 8 yields a key segment of "8.0".
        /// </summary>
        public const String RhinoRegistryPluginsPath = @"HKEY_CURRENT_USER\Software\McNeel\Rhinoceros\{0}.0\Plug-Ins\{1}";
        /// <summary>
        /// The last key name equals InstallationDirectoryName, but the two are separate literals,
        /// so renaming one does not rename the other.
        /// </summary>
        public const String InstallerUninstallRegistryPath = @"HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZalsavexPluginsSetup";
        /// <summary>
        /// Evaluated once, when the class is first used, from the current user's roaming
        /// application data folder.
        /// </summary>
        public static String RevitAddinsPath { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Addins");

        public const String TelemetryNewRelicEndpoint = "https://otlp.nr-data.net:4318";
        public const String TelemetryNewRelicHeaders = "api-key=<NEW_RELIC_LICENSE_KEY>";
        /// <summary>
        /// NLog layout: padding=2 right-aligns the thread id to two characters, padding=-5
        /// left-aligns the uppercased level to five, and withexception=true appends any exception
        /// to the message.
        /// </summary>
        public const String DefaultNLogLayout = "${longdate} [${threadid:padding=2}] ${level:uppercase=true:padding=-5} ${logger} - ${message:withexception=true}";
        public const String NLogConfigFileName = "NLog.config";

        public const String AppsManagerTelemetryServiceName = "zalsavex-installer-apps-manager";
        public const String InstallerTelemetryServiceName = "zalsavex-installer";
        public const String AppsManagerLogFileName = "ZalsavexPluginsInstallerAppsManager.log";
        public const String InstallerLogFileName = "ZalsavexPluginsInstaller.log";
        public const String AppsManagerTelemetryTextFileName = "InstallerTelemetryTextFile.log";

        public const String AppsConfigurationFileName = "apps.json";
        public const String AppsManagerExecutableName = "InstallerAppsManager";
        public const String AppsManagerCleanupArgument = "Cleanup";
        public const String AppsManagerFullUninstallArgument = "FullUninstall";
    }
}
