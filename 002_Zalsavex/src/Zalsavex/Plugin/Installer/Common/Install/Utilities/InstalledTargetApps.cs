using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
  /// <summary>
  /// Contains the Revit Version numbers that indicate which revit version the installer is configured to install for.
  /// </summary>
  public static class InstalledTargetApps
  {
    /// <summary>
    /// This is process-wide mutable state, shared by everything that reads it. It starts as an
    /// empty sequence rather than null.
    /// </summary>
    public static IEnumerable<string> RevitVersions { get; set; } = Enumerable.Empty<string>();
  }
}
