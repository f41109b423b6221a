/*
 * Declares the sign-in contract: why a session ended, how a sign-in failed, and an interface whose
 * implementations log in (optionally opening a browser), log out, refresh the token and hand out
 * access tokens. Outcomes are reported through the logged-in, logged-out and sign-in-failed
 * events.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Authentication;

public enum LogoutReason
{
    UserRequested,
    CredentialsExpired,
    LoginFailed,
    EnvironmentChanged
}

public enum SignInFailureKind
{
    SessionExpired,
    ConnectionFailed
}

public interface IAuthFlow
{
    public delegate void OnLoggedInDelegate();

    public delegate void OnLoggedOutDelegate();

    public delegate void OnSignInFailedDelegate(SignInFailureInfo failure);

    event OnLoggedInDelegate OnLoggedIn;

    event OnLoggedOutDelegate OnLoggedOut;

    event OnSignInFailedDelegate OnSignInFailed;

    Task SafeLogin(bool launchBrowser = true);

    void StartBrowserLogin();

    /// <summary>
    /// Omitting the reason records the logout as UserRequested.
    /// </summary>
    void LogOut(LogoutReason reason = LogoutReason.UserRequested);

    Task<bool> Login(bool launchBrowser = true);

    Task CheckAndRefreshAuthToken(CancellationToken cancellationToken);

    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken);

    Task<string> GetCommunityAccessTokenAsync(CancellationToken cancellationToken);
}
