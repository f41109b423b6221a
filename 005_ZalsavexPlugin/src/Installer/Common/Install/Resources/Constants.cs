/*
 * Supplies one fixed local directory path through a static read-only property.
 */
namespace Zalsavex.Plugin.Installer.Common.Install.Resources
{
    public static class Constants
    {
        public static string InstallerRepositoryURL =>
            @"C:\GitLab-Runner\builds\yGyzdvBcx\0\teamgroup\plugins\Installer\Zalsavex.Plugin.Installer\Channels\local\Releases";
    }
}
