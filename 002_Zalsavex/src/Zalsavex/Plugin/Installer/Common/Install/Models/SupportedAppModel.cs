using Zalsavex.Plugin.Installer.Common.Install.Interfaces;

namespace Zalsavex.Plugin.Installer.Common.Install.Models
{
  /// <summary>
  /// Container for state around a supported app version on the local host:
  /// - App name and version, the handler to use.
  /// The reason why this is split out and not just a few strings is because of the way the data is set, and the cost of
  /// that data lookup. The SupportedAppModel comes from a parser, the AppHandler is set later.
  /// </summary>
  public sealed class SupportedAppModel
  {
    public string GeneralName  { get; set; }
    public bool IsChecked      { get; set; }
    public bool IsVisible      { get; set; }
    public string PluginRootPath { get; set; }
    
    public string AppPluginPath  { get; set; }
    public float Version       { get; set; }
    public string VersionString { get; set; }

    /// <summary>
    /// The Handler or delegate here is an implementation of an application installer -- these have different steps
    /// on Windows and MacOS (Windows registry manipulation and copying to the 'AppData/Roaming' folder, and implementing
    /// a PackageContents.XML on MacOS for auto app discovery).
    /// </summary>
    internal IAppHandler AppHandler { get; set; }

    /// <summary>
    /// All strings default to "" rather than null. Callers such as GetDuplicatesPathFromAppPath
    /// depend on PluginRootPath being a real path.
    /// </summary>
    public SupportedAppModel(string generalName = "", string versionString = "", float version = 0f,
                             bool isChecked = true, bool isVisible = true, string pluginRootPath = "",
                             string appPluginPath = "", IAppHandler appHandler = null)
    {
      this.GeneralName = generalName;
      this.VersionString = versionString;
      this.Version = version;
      this.IsChecked = isChecked;
      this.IsVisible = isVisible;
      this.PluginRootPath = pluginRootPath;
      this.AppPluginPath = appPluginPath;
      // This is null unless a handler passes itself in. The install loop skips apps without a
      // handler, and the uninstall loop treats them as failures.
      this.AppHandler = appHandler;
    }
  }
}
