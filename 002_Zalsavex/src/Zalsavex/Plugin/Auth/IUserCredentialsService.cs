namespace Zalsavex.Plugin.Auth
{
    /// <summary>
    /// Interface for managing user authentication credentials.
    /// </summary>
    public interface IUserCredentialsService
    {
        /// <summary>
        /// Sets the current user credentials for authenticated session management.
        /// </summary>
        /// <param name="userCredentials">The user credentials to set as current.</param>
        void SetCurrent(UserCredentials userCredentials);
    }
}
