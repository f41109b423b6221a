using Zalsavex.Plugin.Installer.Common.Install.Models;

namespace Zalsavex.Plugin.Installer.Common.Install.Interfaces
{
    /// <summary>
    /// One handler per target app (Plugin Manager, Revit, Rhino). The scanner asks every handler
    /// about every folder of the apps directory, then installs or uninstalls the matched apps.
    /// </summary>
    public interface IAppHandler
    {
        /// <summary>
        /// Returns a model when the folder holds this handler's plugin, otherwise null.
        /// </summary>
        SupportedAppModel IsDirectoryMatchToThisHandler(string directory);

        /// <summary>
        /// Returns the model with its AppPluginPath set when the target app is installed, otherwise
        /// null.
        /// </summary>
        SupportedAppModel IsInstallable(SupportedAppModel potentialApp);

        bool InstallPlugin(SupportedAppModel app);

        bool UninstallPlugin(SupportedAppModel app);
    }
}
