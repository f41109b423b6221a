/*
 * Gives Velopack fixed Windows locations for the installer rather than discovering them. The app
 * id is the installation directory name, and the packages folder, Update.exe and the current
 * content folder all sit under CommonPaths.InstallationPath, on the win channel. The installed
 * version comes from the caller instead of being read from disk.
 */
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;
using Zalsavex.Plugin.Installer.Common.Telemetry;

namespace Zalsavex.Plugin.Installer.Common.Locators
{
  public class ZalsavexWindowsVelopackLocator : VelopackLocator
  {
    public override string AppId { get; }
    public override string RootAppDir { get; }
    public override string PackagesDir { get; }
    public override string UpdateExePath { get; }
    public override string AppContentDir { get; }
    public override string Channel { get; }
    public override SemanticVersion CurrentlyInstalledVersion { get; }
    public override IProcessImpl Process { get; }

    public ZalsavexWindowsVelopackLocator(SemanticVersion semanticVersion, ILogger logger)
    {
      AppId = CommonConstants.InstallationDirectoryName;
      RootAppDir = CommonPaths.InstallationPath;
      PackagesDir = System.IO.Path.Combine(CommonPaths.InstallationPath, "packages");
      UpdateExePath = System.IO.Path.Combine(CommonPaths.InstallationPath, "Update.exe");
      AppContentDir = System.IO.Path.Combine(CommonPaths.InstallationPath, "current");
      Channel = "win";
      CurrentlyInstalledVersion = semanticVersion;
      // The logger is added before Log is handed to DefaultProcessImpl, so the process
      // implementation is built with logging already attached.
      AddLogger(new VelopackLogger(logger));
      Process = new DefaultProcessImpl(Log);
    }
  }
}
