using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Hosting
{
    /// <summary>
    /// Input for CreatePluginHostBuilder; it is also registered as a singleton so services can read
    /// it.
    /// </summary>
    public class PluginHostSettings
    {
        public string App { get; set; }

        /// <summary>
        /// What version is the plugin?
        /// </summary>
        public System.Version Version { get; set; }

        public string HostApplicationVersion { get; set; }

        /// <summary>
        /// What are the plugin debug settings? Used to setup NLog etc.
        /// </summary>
        public LoggingSettings LoggingSettings { get; set; }

        public string UIVersionString { get; set; }

        public string AdditionalBrowserArguments { get; set; }

        /// <summary>
        /// Where is the settings path?
        /// </summary>
        public string SettingPath { get; set; } = string.Empty;

        /// <summary>
        /// Additional options (like plugin-specific settings files).
        /// </summary>
        public IEnumerable<Type> AdditionalOptions { get; set; } = Enumerable.Empty<Type>();
    }
}
