namespace Zalsavex.Plugin.Core;

using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Interface for authentication flows, allowing consumers to subscribe to login and logout events.
/// </summary>
public interface IAuthFlow
{
    /// <summary>
    /// Event raised when a user successfully logs in.
    /// </summary>
    public delegate void OnLoggedInDelegate();

    /// <summary>
    /// Event raised when a user logs out or when login fails.
    /// </summary>
    public delegate void OnLoggedOutDelegate();

    /// <summary>
    /// Event raised after a successful login, behavior depends on the auth flow.
    /// </summary>
    public event OnLoggedInDelegate OnLoggedIn;

    /// <summary>
    /// Event raised when a user logs out or authentication is lost.
    /// </summary>
    public event OnLoggedOutDelegate OnLoggedOut;

    /// <summary>
    /// Performs a safe login by first attempting silent login using saved credentials,
    /// falling back to a browser-initiated login if silent login fails.
    /// Fires <see cref="OnLoggedIn"/> on success or <see cref="OnLoggedOut"/> on failure.
    /// </summary>
    /// <param name="launchBrowser">When <see langword="true"/> (default), the browser is opened automatically if silent login fails.</param>
    /// <returns>A task that completes when the login attempt is finished.</returns>
    Task SafeLogin(bool launchBrowser = true);

    /// <summary>
    /// Starts a browser login flow if not already in progress.
    /// Note: As this method does not wait for login to complete, clients cannot know when login is complete by awaiting it.
    /// </summary>
    void StartBrowserLogin();

    /// <summary>
    /// Logs out the current user and clears saved credentials, security tokens and cached user info.
    /// </summary>
    /// <param name="reason">
    /// The specific reason that the user has logged out. Typically this will not be <see cref="LogoutReason.UserRequested">User Requested</see>.
    /// </param>
    void LogOut(LogoutReason reason = LogoutReason.UserRequested);

    /// <summary>
    /// The primary entry point to authenticate users.
    /// </summary>
    /// <param name="launchBrowser">When <see langword="true"/> (default), a browser window is launched if login is required.</param>
    /// <returns>
    /// <see langword="true"/> if login is successful,
    /// <see langword="false"/> if login fails.
    /// </returns>
    Task<bool> Login(bool launchBrowser = true);

    /// <summary>
    /// Checks if the token in the currently cached UserInfo is elapsed or will elapse within <see cref="AuthFlow.RefreshTokensTokenWillElapseMinutes">five minutes</see> and requests a new one from Cognito if so.
    /// </summary>
    /// <returns>A task representing the async operation.</returns>
    Task CheckAndRefreshAuthToken(CancellationToken cancellationToken);

    /// <summary>
    /// Returns an access token for the video announcement API.
    /// </summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns a Community access token for the video announcement API.
    /// </summary>
    Task<string> GetCommunityAccessTokenAsync(CancellationToken cancellationToken);
}
