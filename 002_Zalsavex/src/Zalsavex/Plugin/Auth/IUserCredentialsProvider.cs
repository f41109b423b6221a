namespace Zalsavex.Plugin.Auth
{
    /// <summary>
    /// Interface for retrieving user authentication credentials.
    /// </summary>
    public interface IUserCredentialsProvider
    {
        /// <summary>
        /// Gets a value indicating whether the user is currently logged in.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the user is logged in; otherwise, <c>false</c>.
        /// </value>
        bool IsUserLoggedIn { get; }

        /// <summary>
        /// Retrieves the user's authentication credentials, including their access token.
        /// </summary>
        /// <returns>
        /// A <see cref="UserCredentials"/> object containing the user's authentication details,
        /// or null if the user is not logged in.
        /// </returns>
        UserCredentials GetUserCredentials();
    }
}
