namespace Amazon.Util.Internal.PlatformServices
{
    /// <summary>
    /// Provides information about the UserAgent of the user's environment.
    /// </summary>
    public interface IEnvironmentInfo
    {
        /// <summary>
        /// Returns the platform identifier to be placed in the User-Agent header of requests.
        /// </summary>
        string Platform { get; }

        /// <summary>
        /// Returns the platform userAgent string to be placed in the User-Agent header of requests.
        /// </summary>
        string PlatformUserAgent { get; }

        /// <summary>
        /// Returns the framework to userAgent string to be placed in the User-Agent header of requests.
        /// </summary>
        string FrameworkUserAgent { get;}
    }
}
