using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Installer.Common.Install.Models;
using Zalsavex.Plugin.Installer.Common.Install.Interfaces;
using Microsoft.Win32;
using System.Linq;


namespace Zalsavex.Plugin.Installer.Common.Install.AppSpecificHandlers
{
  /// <summary>
  ///   IAppHandler implementation for Autocad. 
  ///   In the current design the Autocad Add-In does not have an App Package to add a plugin to.
  ///   in this design the add-in Plugin.Autocad&lt;Version&gt;.dll will load its App from the Registry settings. 
  ///   In the future if an Autocad App Package becomes available a mapping would need to be done similar
  ///   to Revit's RevitMap in RevitAppMap.cs
  ///   In additional this class is intended to handle installation to the "AOps" directory.
  /// </summary>
  internal sealed class AutocadAppHandler : IAppHandler
  {
    private readonly Microsoft.Extensions.Logging.ILogger logger;

    /*
    The Registry Names available for installation appear to be:

    HKEY_CURRENT_USER\Software\Autodesk\AutoCAD\R24.0\ \Applications			            Not present
    HKEY_CURRENT_USER\Software\Autodesk\AutoCAD\R24.1\ \Applications			            Not present
    HKEY_CURRENT_USER\Software\Autodesk\AutoCAD\R24.2\ \Applications   (2023)   Present
    HKEY_CURRENT_USER\Software\Autodesk\AutoCAD\R24.3\ \Applications			          Not present
    HKEY_CURRENT_USER\Software\Autodesk\AutoCAD\R24.4\ \Applications			          Not Present
    HKEY_CURRENT_USER\Software\Autodesk\AutoCAD\R25.0\ \Applications			          Not Present
    HKEY_CURRENT_USER\Software\Autodesk\AutoCAD\R25.1\ \Applications			          Not Present
    */

    public AutocadAppHandler(ILogger logger)
    {
      this.logger = logger;
    }

    /// <summary>
    /// Look for a directory indicating an Autodesk AutoCAD Plugin is available for the host.
    /// </summary>
    /// <param name="directory">The directory to check, will contain the path of the found AVAILABLE plugin.</param>
    /// <returns></returns>
    public SupportedAppModel IsDirectoryMatchToThisHandler(string directory)
    {
      // Look for directories that indicate the type and versions of supported AutoCAD plugins.
      // For instance directories may include:
      // - AutocadPlugin2023
      // The version of AutoCAD and the registry keys, (the latter are different for R21, R22 and R23).
      var xAutocadVersionRe = new Regex(@"AutocadPlugin(\d{4,}(\.\d+)?)");
      var match = xAutocadVersionRe.Match(Path.GetFileName(directory));
      if (match.Success) {
        string versionString = match.Groups[1].Value;
        // Parsing with InvariantCulture keeps "." as the decimal separator whatever the host's
        // locale is.
        float version = Single.Parse(versionString, CultureInfo.InvariantCulture);

        logger.LogInformation("Found an installable plugin for AutoCAD version {AppVersionString}.", versionString);
        // AppPluginPath is left empty here and filled in by IsInstallable only after the host
        // check passes.
        return new SupportedAppModel("AutoCAD " + versionString, versionString, version, true, true, directory, "", this);
      }

      logger.LogDebug("Did not find a AutoCAD RegEx match for directory: {Directory}.", directory);
      return null;
    }

    /// <summary>
    /// Look for an Autodesk Autocad executable on the recently scanned 'host'.
    /// If one is found we're cleared to install an Autocad plugin.
    /// </summary>
    /// <param name="potentialApp">An AutoCAD plugin direcory we found as a result of 'IsDirectoryMatchToThisHandler'.</param>
    /// <returns>If it's safe to install a plugin for this application then this contains the SupportedAppModel that is set for
    /// install, this path may be different than the 'potentialApp.PluginRootPath', which is the source for the install.</returns>
    public SupportedAppModel IsInstallable(SupportedAppModel potentialApp)
    {
      if(!IsAutocadInstalled(potentialApp.Version)) {
        logger.LogInformation("Did not find a matching AutoCAD EXE for version {VersionString}.", potentialApp.VersionString);
        return null;
      }
      else {
        string structure = "Autodesk\\ApplicationPlugins\\";
        // This only sets the target folder. InstallPlugin works through the registry and never
        // reads AppPluginPath.
        string appPath = Environment.ExpandEnvironmentVariables("%APPDATA%\\" + structure);
        logger.LogInformation("Found matching AutoCAD version {VersionString}.", potentialApp.VersionString);

        potentialApp.AppPluginPath = appPath;
        return potentialApp;
      }
    }

    /// <summary>
    /// Register the plugin for AutoCAD in the current user's registry, pointing the loader at the plugin in the
    /// 'app' SupportedAppModel.
    /// </summary>
    /// <param name="app">The plugin data needed to install the plugin.</param>
    /// <returns>False if the AutoCAD registry path couldn't be found or the registry couldn't be written.</returns>
    public bool InstallPlugin(SupportedAppModel app)
    {
      logger.LogInformation("AutoCAD install plugin handler called for {GeneralName}.", app.GeneralName);

      if(!AutocadRegistryPath(app.Version, out string registryPath)) {
        return false;
      }

      // Registry.SetValue takes a full path starting with the hive name and creates any missing
      // keys. The uninstall path leaves the hive name off because it goes through
      // Registry.CurrentUser.
      registryPath = "HKEY_CURRENT_USER\\" + registryPath + "\\Applications\\Zalsavex";
      try {
        Registry.SetValue(registryPath, "DESCRIPTION", "Zalsavex AutoCAD Plugin", RegistryValueKind.String);
        // The numeric values are passed as strings with the DWord kind, and the registry API
        // converts them to integers.
        Registry.SetValue(registryPath, "LOADCTRLS", "2", RegistryValueKind.DWord);
        // The loader path is built from the plug-in source folder and the version string. For
        // example, for 2023 it ends with "Zalsavex.Plugin.AutoCAD2023.dll".
        Registry.SetValue(registryPath, "LOADER", $"{app.PluginRootPath}\\Zalsavex.Plugin.AutoCAD{app.VersionString}.dll", RegistryValueKind.String);
        Registry.SetValue(registryPath, "MANAGED", "1", RegistryValueKind.DWord);
        logger.LogDebug("All done with Registry.");
      }
      catch (Exception e)
      {
        logger.LogError(e, "Error setting registry key: {RegistryKeyPath}.", registryPath);
        return false;
      }
      logger.LogInformation("AutoCAD install plugin handler finished.");
      return true;
    }

    /// <summary>
    /// Remove the plugin's registry key on Windows.
    /// </summary>
    /// <param name="app">Holds the version of application plugin.</param>
    /// <returns>False if the AutoCAD registry path couldn't be found or the plugin's registry key couldn't be removed.</returns>
     public bool UninstallPlugin(SupportedAppModel app)
    {
      logger.LogInformation("AutoCAD install plugin handler called for {GeneralName}.", app.GeneralName);

      if(!AutocadRegistryPath(app.Version, out string registryPath)) {
        return false;
      }

      registryPath = registryPath + "\\Applications\\Zalsavex";
      try {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true);
        // A missing key counts as success, so uninstalling something that was never installed
        // returns true.
        if (key != null) {
          logger.LogDebug("AutoCAD deleting registry subkey tree: {RegistryKeyPath}.", registryPath);
          Registry.CurrentUser.DeleteSubKeyTree(registryPath);
          key.Close();
        }
      }
      catch (Exception e) {
        logger.LogError(e, "Error removing registry key: HKCU\\{RegistryKeyPath}.", registryPath);
        return false;
      }
      logger.LogInformation("Uninstall complete for {GeneralName}.", app.GeneralName);
      return true;
    }

    /// <summary>
    /// Check the registry for an installed AutoCAD of the given version with a support folder and executable.
    /// </summary>
    /// <param name="version">Our local copy of the Autocad version number.</param>
    /// <returns>True if there's an AutoCAD executable we can associate a Plug-In/App with.</returns>
    private bool IsAutocadInstalled(float version)
    {
      if(!AutocadRegistryPath(version, out string registryPath)) {
        return false;
      }
      else {
        //The AutoCAD Support folder is the best indicator of if AutoCAD is installed
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath);

        if (key == null) {
          logger.LogInformation("IsAutocadInstalled() found a null registry key at {languagePath}.", registryPath);
          return false;
        }

        object result = key.GetValue("SupportFolder");
        if (result == null) {
          logger.LogInformation("IsAutocadInstalled() did not find SupportFolder value at registry key {languageKey}.", key);
          return false;
        }

        string applicationPath = result.ToString();

        // SupportFolder points to the local pathway to the AutoCAD's 'Support' directory.
        if (string.IsNullOrWhiteSpace(applicationPath) || !Directory.Exists(applicationPath)) {
          logger.LogInformation("IsAutocadInstalled() did not find AutoCAD support directory at: {applicationPath}.", applicationPath);
          return false;
        }

        // We want to make sure it's not just the support directory, but that there's a valid AutoCAD installation.
        // Try to get the 'parent' to the support directory.
        DirectoryInfo acadSupportDirParent = new DirectoryInfo(applicationPath).Parent;
        if (acadSupportDirParent == null) {
          logger.LogInformation("IsAutocadInstalled() did not find AutoCAD root folder.");
          return false;
        }

        string autocadExePath = Path.Combine(acadSupportDirParent.FullName, "acad.exe");

        // Is there an AutoCAD executable?
        if (!File.Exists(autocadExePath)) {
          logger.LogInformation("IsAutocadInstalled() did not find AutoCAD executable at: {applicationPath}.", applicationPath);
          return false;
        }

        return true;
      }
    }

    /// <summary>
    /// Find the AutoCAD version in the registry.
    /// </summary>
    /// <param name="version">The selected AutoCAD version.</param>
    /// <param name="registryPath">The registry path to the product key of the current AutoCAD version.</param>
    /// <returns>True if the registry path was found.</returns>
    private bool AutocadRegistryPath(float version, out string registryPath)
    {
      registryPath = "";
      string structure = "Software\\Autodesk\\AutoCAD\\" + AutocadInternalVersion(version) + "\\";

      using RegistryKey key = Registry.CurrentUser.OpenSubKey(structure);
      if (key == null) {
        logger.LogInformation("AutocadAppHandler found a null registry key at {versionPath}.", structure);
        return false;
      }

      object result = key.GetValue("CurVer");
      if (result == null) {
        logger.LogInformation("AutocadAppHandler did not find CurVer value at registry key {versionPath}.", structure);
        return false;
      }

      string versionNumber = result.ToString();

      // The CurVer value names a subkey under the version key. For example, with a CurVer of "X"
      // for 2023, the result is "Software\Autodesk\AutoCAD\R24.2\X".
      registryPath = structure + versionNumber;
      return true;
    }

    /// <summary>
    /// The AutoCAD version numbers don't make sense to the user, (2023), so I convert to the version number used
    /// internally (R24.2).
    /// </summary>
    /// <param name="version">The external version number of AutoCAD (2023)</param>
    /// <returns>The internal version number of AutoCAD (R24.2)</returns>
    private static string AutocadInternalVersion(float version)
    {
      // Only the whole-year part is used, so a version of 2023.1 maps the same as 2023.
      int fiscalYear = (int)Math.Floor(version);
      switch (fiscalYear)
      {
        case 2025:
          return "R25.0";
        case 2024:
          return "R24.3";
        case 2023:
          return "R24.2";
        default:
          return "unknown";
      }
    }
  }
}
