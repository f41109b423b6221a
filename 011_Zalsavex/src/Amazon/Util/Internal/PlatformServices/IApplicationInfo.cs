namespace Amazon.Util.Internal.PlatformServices
{
    /// <summary>
    /// Retrieves information about the application.
    /// </summary>
    public interface IApplicationInfo
    {
        /// <summary>
        /// Returns the title of this application.
        /// </summary>
        string AppTitle { get; }

        /// <summary>
        /// Returns the version name of this application.
        /// </summary>
        string AppVersionName { get; }

        /// <summary>
        /// Returns the version code of this application.
        /// </summary>
        string AppVersionCode { get; }

        /// <summary>
        /// Returns the package name of this application.
        /// </summary>
        string PackageName { get; }
    }
}
