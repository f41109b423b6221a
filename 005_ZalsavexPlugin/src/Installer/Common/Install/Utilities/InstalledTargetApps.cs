using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Installer.Common.Install.Utilities
{
    /// <summary>
    /// More static data for holding references to what apps are installed on the system.
    /// </summary>
    public static class InstalledTargetApps
    {
        /// <summary>
        /// Revit product versions installed on the system.
        /// </summary>
        public static IEnumerable<string> RevitVersions { get; set; } = Enumerable.Empty<string>();
    }
}
