/*
 * Finds the installed installer version, first from the DisplayVersion value under the installer's
 * Uninstall registry key. When that yields nothing, it uses the name of the folder two levels
 * above the running executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Zalsavex.Plugin.Installer.Common.Install
{
  public static class WindowsRegistry
  {
    public static string GetCurrentInstallerVersion(ILogger logger = null)
    {
      const string regPath = CommonConstants.InstallerUninstallRegistryPath;

      string gitInformationalVersion = null;
      try
      {
        // GetValue returns null when the key is missing, which leads to the fallback below.
        // Trailing null characters are trimmed from the stored string.
        gitInformationalVersion = Registry.GetValue(regPath, "DisplayVersion", null)?.ToString()?.TrimEnd('\0');
      }
      catch (Exception exception)
      {
        logger?.LogError(exception, "Installer is not installed.");
      }

      if (!string.IsNullOrEmpty(gitInformationalVersion))
      {
        return gitInformationalVersion;
      }

      // Fall back to detecting the installer version from the file path.
      var processLocation = Process.GetCurrentProcess().MainModule.FileName;
      var parentDirectory = Path.GetDirectoryName(processLocation);
      var grandParentDirectory = Path.GetDirectoryName(parentDirectory);
      var version = Path.GetFileName(grandParentDirectory);
      // For example, an executable at ...\1.4.2-beta\bin\app.exe gives 1.4.2. A name with no dash,
      // or one that starts with a dash, is returned whole, and a null name becomes an empty
      // string.
      var separatorIndex = version?.IndexOf('-') ?? 0;
      if (version != null && separatorIndex > 0)
      {
        version = version.Substring(0, separatorIndex);
      }

      return version ?? string.Empty;
    }
  }
}
