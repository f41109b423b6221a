using Zalsavex.Plugin.Core.Transport;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core
{
    /// <summary>
    /// Enables obtaining and updating who the current user of the plugin. Also handles logging out.
    /// </summary>
    public interface IAuthFlow
    {
        /// <summary>
        /// Settable so the flow can swap in a transport that carries the refreshed token.
        /// </summary>
        ITransport Transport { get; set; }

        /// <summary>
        /// Reauthenticates the session. The method tries to refresh the session, and then look for the token on
        /// the local storage. If no session can be found it create a new login process.
        /// </summary>
        /// <param name="launchBrowser">indicates whether or not a browser should be automatically launched</param>
        Task SafeLogin(bool launchBrowser = true);

        /// <summary>
        /// Starts the login flow on by creating a server that starts listening for an Auth0 callback.
        /// Once a login response is received, the plugin logs the user.
        /// </summary>
        void StartBrowserLogin();

        /// <summary>
        /// Logout the user and emit LoggedOut event.
        /// </summary>
        void LogOut();

        /// <summary>
        /// Waits for the user to login a maximum of 5 minutes.
        /// </summary>
        /// <param name="launchBrowser">indicates whether or not a browser should be automatically launched</param>
        /// <returns>True if the user is logged in, false otherwise</returns>
        Task<bool> Login(bool launchBrowser = true);

        /// <summary>
        /// Checks whether auth token is expired, refreshes and updates dependencies.
        /// </summary>
        /// <param name="cancellationToken"> Cancellation token </param>
        Task CheckAndRefreshAuthToken(CancellationToken cancellationToken);
    }
}
