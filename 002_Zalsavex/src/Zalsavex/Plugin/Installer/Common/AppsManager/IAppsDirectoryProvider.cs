namespace Zalsavex.Plugin.Installer.Common.AppsManager
{
    /// <summary>
    /// Where the installed apps live: the unversioned root and the folder of the current version
    /// under it.
    /// </summary>
    public interface IAppsDirectoryProvider
    {
        /// <summary>
        /// Root path without versioning.
        /// </summary>
        string GetAppsRoot();

        /// <summary>
        /// Root path with versioning.
        /// </summary>
        string GetCurrentVersion();
    }
}
