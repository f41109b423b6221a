namespace Zalsavex.Plugin.Installer.Common.AppsManager
{
    /// <summary>
    /// The versioned path is fixed at construction. The root always comes from
    /// CommonPaths.AppsRoot.
    /// </summary>
    public class DefaultAppsDirectoryProvider : IAppsDirectoryProvider
    {
        #region Private Fields

        private readonly string currentVersionPath;

        #endregion

        #region Constructors

        /// <summary>
        /// Public constructor.
        /// </summary>
        /// <param name="path">(Versioned) root path</param>
        public DefaultAppsDirectoryProvider(string path)
        {
            this.currentVersionPath = path;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Root path without versioning.
        /// </summary>
        /// <returns></returns>
        public string GetAppsRoot()
        {
            return CommonPaths.AppsRoot;
        }

        /// <summary>
        /// Root path with versioning.
        /// </summary>
        /// <returns></returns>
        public string GetCurrentVersion()
        {
            return currentVersionPath;
        }

        #endregion
    }
}
