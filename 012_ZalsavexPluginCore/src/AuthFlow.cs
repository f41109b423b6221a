/*
 * Manages the user's sign-in session. Login loads the encrypted saved credentials, or opens the
 * browser and waits for new ones when allowed. It then writes the pool and client ids for the
 * current environment, refreshes the tokens, checks the pool, makes the credentials current and
 * fetches the user before raising OnLoggedIn. LogOut clears the current credentials, the saved
 * file and the cached community token, then raises OnLoggedOut. Once logged in, callers go through
 * CheckAndRefreshAuthToken, which shares one in-flight refresh through static fields that all
 * instances see. An options-change subscription logs out when the environment changes.
 */
using Almetia.Core.Serialization.Json.Extensions;
using Amazon.CognitoIdentityProvider.Model;
using Google.Protobuf;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;
using System;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core;

/// <inheritdoc cref="IAuthFlow"/>   
public class AuthFlow : IAuthFlow
{
    /// <summary>
    /// Staging and Dev share the development pool and client ids, while every other environment
    /// mode is checked against the prod pool id in IsAuthorizedInEnvironment.
    /// </summary>
    private const string DevelopmentPoolId = "<dev-pool-id>";
    private const string DevelopmentClientId = "<dev-client-id>";
    private const string ProdPoolId = "<prod-pool-id>";
    private const string ProdClientId = "<prod-client-id>";

    private readonly ILogger<AuthFlow> logger;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IUserCredentialsService credentialsService;
    private readonly ITransport transport;
    private readonly IDisposable apiEndpointChangeTrackerDisposable;
    /// <summary>
    /// Static, so the lazily created source and its token are shared by all AuthFlow instances;
    /// Login and GetCredentialsOrLogin pass this token to the waits and refreshes that have no
    /// caller token.
    /// </summary>
    private static CancellationTokenSource credentialsTokenSource;
    /// <summary>
    /// Static like refreshingAuth, so a refresh started by one caller or instance is awaited by any
    /// other caller of CheckAndRefreshAuthToken while the flag is set.
    /// </summary>
    private static Task refreshingAuthTask;
    private static bool refreshingAuth;
    /// <summary>
    /// Snapshot that each new options value is compared against in the change callback, then
    /// replaced by.
    /// </summary>
    private CorePluginOptions previousCoreOptions;
    /// <summary>
    /// Set when the default browser login starts and cleared once GetCredentialsOrLogin stops
    /// waiting or fails to open the browser; SafeLogin reads it to reopen the browser instead of
    /// starting a second wait.
    /// </summary>
    private static bool isInBrowserLogin;
    /// <summary>
    /// Guards cachedCommunityAccessToken, which holds the last community token whose JWT lifetime
    /// was still valid when it was stored.
    /// </summary>
    private readonly object communityAccessTokenLock = new();
    private string cachedCommunityAccessToken;

    private static CancellationTokenSource CredentialsTokenSource
    {
        get
        {
            // Created on first use and reused by every later caller.
            if (credentialsTokenSource == null)
                credentialsTokenSource = new CancellationTokenSource();
            return credentialsTokenSource;
        }
    }

    /// <summary>
    /// When set, StartBrowserLogin calls this instead of the default; only the default
    /// implementation sets isInBrowserLogin, so with a replacement SafeLogin never takes its
    /// relaunch path.
    /// </summary>
    public static Action StartBrowserLoginAction { get; set; }

    public AuthFlow(IOptionsMonitor<CorePluginOptions> coreOptionsMonitor, IUserCredentialsProvider userCredentialsProvider,
        IUserCredentialsService credentialsService, ITransport transport, ILogger<AuthFlow> logger)
    {
        this.coreOptionsMonitor = coreOptionsMonitor;
        this.userCredentialsProvider = userCredentialsProvider;
        this.credentialsService = credentialsService;
        this.transport = transport;
        this.logger = logger;

        // Log out when the environment changes; keep the session when only the endpoints change.
        previousCoreOptions = coreOptionsMonitor.CurrentValue;
        // A different EnvMode logs out first, and that logout also clears the community token, so
        // the endpoint branch only runs when the environment stays the same. UriEqual is applied
        // pairwise to ApiEndpoint, HiveEndpoint, GrpcEndpoint and GrpcWriteEndpoint, and a
        // difference in any one of them counts as a change.
        apiEndpointChangeTrackerDisposable = coreOptionsMonitor.OnChange((o, _) =>
        {
            var apiEndpointChanged =
                !UriExtensions.UriEqual(previousCoreOptions.ApiEndpoint, o.ApiEndpoint) ||
                !UriExtensions.UriEqual(previousCoreOptions.HiveEndpoint, o.HiveEndpoint) ||
                !UriExtensions.UriEqual(previousCoreOptions.GrpcEndpoint, o.GrpcEndpoint) ||
                !UriExtensions.UriEqual(previousCoreOptions.GrpcWriteEndpoint, o.GrpcWriteEndpoint);

            if (RequiresLogoutForOptionsChange(previousCoreOptions, o))
            {
                LogOut(LogoutReason.EnvironmentChanged);
            }
            else if (apiEndpointChanged)
            {
                // Backend endpoints changed within the same environment; drop the cached community token.
                ClearCachedCommunityAccessToken();

                logger.LogInformation(
                    "Backend endpoints changed within {Environment}. Preserving the current authentication session.",
                    o.EnvMode);
            }

            // Updated after every change, including the logout path, so the next comparison starts
            // from this value.
            previousCoreOptions = o;
        });
    }

    #region Public methods
    /// <inheritdoc />
    public event IAuthFlow.OnLoggedInDelegate OnLoggedIn;
    /// <inheritdoc />
    public event IAuthFlow.OnLoggedOutDelegate OnLoggedOut;

    /// <inheritdoc />
    public async Task SafeLogin(bool launchBrowser = true)
    {
        // Only an interactive call made while an earlier browser login is still pending takes this
        // path. It reopens the browser and returns at once, leaving the first call's credentials
        // wait to finish the login.
        if (launchBrowser && isInBrowserLogin)
        {
            logger.LogDebug("User already initiated browser login that hasn't finished, relaunching browser.");
            StartBrowserLogin();
            return;
        }
        var loggedIn = await Login(launchBrowser);
        if (loggedIn)
            return;

        logger.LogDebug("Login did not succeed.");
        // A failed login logs out only when there is something to clear: an in-memory session or a
        // saved credentials file that decrypts. With neither, OnLoggedOut is not raised.
        if (userCredentialsProvider.IsUserLoggedIn || UserCredentialsHelper.LoadAndDecrypt() != null)
        {
            LogOut(LogoutReason.LoginFailed);
        }
    }

    /// <inheritdoc />
    public void StartBrowserLogin()
    {
        // Uses the default implementation when no action is assigned.
        var startBrowserLoginImplementation = StartBrowserLoginAction ?? StartBrowserLoginDefaultImplementation;
        startBrowserLoginImplementation();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Removes this instance's options subscription and community token; the static refresh
        // state, browser-login state and credentials token source stay in place for other
        // instances.
        apiEndpointChangeTrackerDisposable?.Dispose();
        ClearCachedCommunityAccessToken();
        GC.SuppressFinalize(this);
    }

    /// <inheritdoc />
    public void LogOut(LogoutReason reason = LogoutReason.UserRequested)
    {
        // Capture identity before clearing so the log line can include it.
        var rememberedCreds = userCredentialsProvider.GetUserCredentials()
            ?? UserCredentialsHelper.LoadAndDecrypt();
        // Identity is taken from the in-memory credentials, or from the saved file if there are
        // none; missing values become empty strings.
        var email = rememberedCreds?.Email ?? string.Empty;
        var displayName = rememberedCreds?.UserDisplayName ?? string.Empty;
        // hadSession only chooses the log line: Information with the identity when an email, a
        // display name or the logged-in flag exists, otherwise Debug.
        var hadSession = !string.IsNullOrEmpty(email) || !string.IsNullOrEmpty(displayName)
            || userCredentialsProvider.IsUserLoggedIn;

        // The current credentials are cleared first, so the user is still logged out in memory
        // even when deleting the saved file fails; that failure is logged at Debug and swallowed.
        credentialsService.SetCurrent(null);
        try
        {
            UserCredentialsHelper.DeleteCredentials();
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not delete cached credentials file during logout.");
        }

        ClearCachedCommunityAccessToken();

        if (hadSession)
            logger.LogInformation("User {Email} ({UserDisplayName}) logged out. Reason: {LogoutReason}.",
                email, displayName, reason);
        else
            logger.LogDebug("Auth state cleared. Reason: {LogoutReason}.", reason);

        // Raised on every call, including when there was no session to end.
        OnLoggedOut?.Invoke();
    }

    /// <inheritdoc />
    public async Task<bool> Login(bool launchBrowser = true)
    {
        // Any exception not handled further in is caught at the end, logged and turned into false,
        // so callers only ever see the bool.
        try
        {
            // get credentials
            var resolved = await GetCredentialsOrLogin(launchBrowser);
            var creds = resolved.Credentials;

            // A null result has three cases. A rejected refresh token logs out. A failed
            // interactive attempt logs an error. A background call with no saved file or a
            // recoverable refresh error returns false quietly.
            if (creds == null)
            {
                // SSO rejected the cached refresh token — the user is definitively logged out.
                if (resolved.RefreshExpired)
                {
                    LogOut(LogoutReason.CredentialsExpired);
                }
                else if (launchBrowser)
                {
                    logger.LogError("There was an error logging in/getting credentials.");
                }
                return false;
            }

            var loginSource = ResolveLoginSource(launchBrowser, resolved.UsedBrowserLogin);

            logger.LogInformation("Applying Client and Pool Id for {Env} and refreshing access token.",
                coreOptionsMonitor.CurrentValue.EnvMode);

            // always use the correct clientId/poolId for the env we're connecting to
            ApplyIdsForEnvironment(creds);

            // Refresh with the env's ids so the access token's audience matches.
            // The SSO refresh token is long-lived, so a brief outage does not mean the user
            // must re-login: use the still-valid cached access token if that's all we have.
            try
            {
                // This runs even when GetCredentialsOrLogin already refreshed an expired saved
                // token, because that earlier refresh used the ids stored in the file rather than
                // the ones just applied.
                await Auth.RefreshTokensAsync(creds, CredentialsTokenSource.Token);
                logger.LogInformation("Access token is received!");
            }
            catch (NotAuthorizedException ex)
            {
                // SSO rejected the cached refresh token — the session is over.
                logger.LogWarning(ex, "Refresh token is invalid or expired.");
                LogOut(LogoutReason.CredentialsExpired);
                return false;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not refresh access token; falling back to cached token.");
                // A failure other than NotAuthorizedException continues only when creds already
                // hold an access token; that token's lifetime is not checked here.
                if (string.IsNullOrEmpty(creds.AccessToken))
                {
                    logger.LogError("No cached access token available.");
                    LogOut(LogoutReason.CredentialsExpired);
                    return false;
                }
            }

            // make sure these credentials are for the intended environment
            if (!IsAuthorizedInEnvironment(creds))
            {
                // Returns false without logging out, and the credentials have not been made
                // current yet, so the saved file and the session stay as they were.
                logger.LogWarning("Saved credentials authorization is not valid.");
                return false;
            }

            // The credentials become current before the transport check and the user lookup, and
            // they stay current if either of those later makes Login return false.
            credentialsService.SetCurrent(creds);

            // Resolve the user over gRPC. If the backend is unreachable but cached identity
            // is available, proceed anyway: a brief outage should not strip a still-valid
            // local session of its logged-in state.
            if (transport == null)
            {
                logger.LogCritical("Transport is not set");
                return false;
            }

            try
            {
                // Uses CancellationToken.None, so this lookup is not tied to the shared
                // credentials token.
                var user = await transport.GetUser(CancellationToken.None);
                creds.Email = user.Email;
                creds.UserDisplayName = user.DisplayName;
                // The refreshed tokens and the server's email and display name are written back to
                // the encrypted file only when the lookup succeeds.
                UserCredentialsHelper.SaveAndEncrypt(creds);
            }
            catch (Exception transportEx)
            {
                logger.LogWarning(transportEx, "Could not reach API to get user info; proceeding with cached credentials.");
                // Working offline needs both an email and a display name already held in creds; if
                // either is missing, the login returns false.
                if (string.IsNullOrEmpty(creds.UserDisplayName) || string.IsNullOrEmpty(creds.Email))
                {
                    logger.LogError("No cached user info available and API is unreachable.");
                    return false;
                }
            }

            logger.LogInformation(
                "User {Email} ({UserDisplayName}) logged in. Source: {LoginSource}.",
                creds.Email, creds.UserDisplayName, loginSource);

            // Raised only on the full success path, after the user info is fetched or the cached
            // identity is accepted.
            OnLoggedIn?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "There was an error logging/getting credentials.");
            return false;
        }
    }

    public async Task CheckAndRefreshAuthToken(CancellationToken cancellationToken)
    {
        // Throws AuthException when no one is logged in or the provider returns no credentials, so
        // this method never finishes normally without credentials to check.
        if (!userCredentialsProvider.IsUserLoggedIn)
            throw new AuthException("Cannot send/receive without being logged in.");

        // If a refresh is already running, this call waits for it instead of starting another. A
        // refresh task that ended cancelled or faulted is forgotten so that a new one can start
        // below.
        if (refreshingAuth && refreshingAuthTask != null)
        {
            if (!refreshingAuthTask.IsCanceled && !refreshingAuthTask.IsFaulted)
                await refreshingAuthTask;
            else
            {
                refreshingAuth = false;
                refreshingAuthTask = null;
            }
        }

        // Read after any pending refresh has finished, so the lifetime check sees the tokens that
        // refresh produced.
        var creds = userCredentialsProvider.GetUserCredentials();
        if (creds == null)
            throw new AuthException("Cannot send/receive without being logged in.");
        // Only an expired access token starts a refresh; a valid one returns straight away.
        var tokenValid = Auth.CheckJwtLifetime(creds.AccessToken);

        if (!tokenValid)
        {
            refreshingAuth = true;
            logger.LogDebug("Token expired, refreshing auth.");

            // The continuation is stored and awaited, not the bare refresh. It clears the flag,
            // logs out when the refresh token is rejected, and rethrows any other failure as
            // AuthException to every awaiter. Because cancellationToken also goes to ContinueWith,
            // cancelling before the continuation runs cancels the stored task and skips the flag
            // reset. Later callers then see the cancelled task at the check above and reset the
            // state.
            refreshingAuthTask = Auth.RefreshTokensAsync(creds, cancellationToken).ContinueWith(t =>
            {
                refreshingAuth = false;
                if (t.IsCanceled)
                    logger.LogDebug("Token refresh was cancelled.");
                else if (t.IsFaulted)
                {
                    // ContinueWith reports the fault as an AggregateException, so the exception
                    // thrown by the refresh is its InnerException.
                    if (t.Exception.InnerException is NotAuthorizedException)
                    {
                        logger.LogDebug("Refresh token is expired during token check.");
                        // After this logout, awaiting callers return without an exception.
                        LogOut(LogoutReason.CredentialsExpired);
                    }
                    else
                    {
                        logger.LogError(t.Exception.InnerException, "There was an error refreshing the tokens.");
                        throw new AuthException("There was an error refreshing the tokens.", t.Exception.InnerException);
                    }
                }
                else
                    logger.LogDebug("Token refresh success.");
            }, cancellationToken);

            await refreshingAuthTask;
        }
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // will refresh if needed
        await CheckAndRefreshAuthToken(cancellationToken).ConfigureAwait(false);

        var userCredentials = userCredentialsProvider.GetUserCredentials();

        return userCredentials?.AccessToken;
    }

    public async Task<string> GetCommunityAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Returns the cached community token while its JWT lifetime is valid, otherwise asks the
        // transport for a new one. Concurrent callers that miss the cache each fetch, and
        // whichever stores last is kept.
        var cached = TryTakeValidCachedCommunityAccessToken();
        if (!string.IsNullOrEmpty(cached))
            return cached;

        var accessToken = (await transport.GetCommunityAuthToken(cancellationToken)).AccessToken;

        // Caching is best-effort: the fetched token is returned whether or not it could be cached.
        TryCacheCommunityAccessToken(accessToken);

        return accessToken;
    }
    #endregion // Public Methods

    #region Helpers

    internal static bool RequiresLogoutForOptionsChange(CorePluginOptions previousOptions, CorePluginOptions currentOptions)
    {
        // Only an EnvMode change forces a logout; endpoint changes alone never do.
        return previousOptions.EnvMode != currentOptions.EnvMode;
    }

    private bool IsAuthorizedInEnvironment(UserCredentials userCredentials)
    {
        // Staging and Dev both expect the development pool, and every other mode, including Prod,
        // expects the prod pool. Null credentials never match because the expected id is never
        // null.
        var expectedPoolId = coreOptionsMonitor.CurrentValue.EnvMode switch
        {
            EnvMode.Staging => DevelopmentPoolId,
            EnvMode.Dev => DevelopmentPoolId,
            _ => ProdPoolId
        };

        return string.Equals(userCredentials?.PoolId, expectedPoolId);
    }

    private void StartBrowserLoginDefaultImplementation()
    {
        // The flag is set before Process.Start, so when starting the browser throws, the catch in
        // GetCredentialsOrLogin resets it.
        isInBrowserLogin = true;
        // Explicit shell handling so custom scheme URLs (zalsavex://...) dispatch to the OS.
        var processInfo = new ProcessStartInfo(coreOptionsMonitor.CurrentValue.DesktopLoginUrl) { UseShellExecute = true };
        Process.Start(processInfo);
    }

    /// <summary>
    /// For example, credentials that arrived from the browser give InteractiveBrowser. A saved file
    /// read with launchBrowser true gives SavedCredentials, and the same file read with
    /// launchBrowser false gives InitialSession.
    /// </summary>
    private static AuthLoginSource ResolveLoginSource(bool launchBrowser, bool usedBrowserLogin)
    {
        if (usedBrowserLogin)
            return AuthLoginSource.InteractiveBrowser;

        return launchBrowser
            ? AuthLoginSource.SavedCredentials
            : AuthLoginSource.InitialSession;
    }

    private async Task<CredentialResolution> GetCredentialsOrLogin(bool launchBrowser)
    {
        // download/refresh credentials
        var creds = UserCredentialsHelper.LoadAndDecrypt();
        // With no saved credentials, a background call returns an empty resolution that Login
        // treats as a quiet failure, while an interactive call opens the browser and waits.
        if (creds == null)
        {
            // Only open the browser for an explicit sign-in, never a background refresh.
            if (!launchBrowser)
                return new CredentialResolution();

            try
            {
                StartBrowserLogin();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "There was an error while trying to open the browser.");
                isInBrowserLogin = false;
                return new CredentialResolution();
            }

            // Waits on the shared static token. A null result means the browser login failed, so
            // UsedBrowserLogin is true only when credentials actually arrived.
            creds = await UserCredentialsHelper.WaitForCredentials(CredentialsTokenSource.Token);
            // Cleared after the wait ends either way, so the next SafeLogin can start a fresh
            // attempt.
            isInBrowserLogin = false;
            return new CredentialResolution { Credentials = creds, UsedBrowserLogin = creds != null };
        }

        // Ids are applied later in Login, once the env is known.
        if (!string.IsNullOrEmpty(creds.AccessToken) && !Auth.CheckJwtLifetime(creds.AccessToken))
        {
            // Only a saved access token that is present and expired is refreshed here; an empty
            // one is left to the refresh that Login runs next.
            logger.LogDebug("Access token expired, refreshing.");
            try
            {
                await Auth.RefreshTokensAsync(creds, CredentialsTokenSource.Token);
            }
            catch (NotAuthorizedException)
            {
                logger.LogWarning("Refresh token is expired.");
                // Marks the refresh token as rejected, so Login logs the user out instead of only
                // reporting an error.
                return new CredentialResolution { RefreshExpired = true };
            }
            catch (Exception refreshEx)
            {
                logger.LogError(refreshEx, "There was an error refreshing the tokens.");
                // Other refresh errors return no credentials without RefreshExpired, so Login does
                // not delete the saved file.
                return new CredentialResolution();
            }
        }

        return new CredentialResolution { Credentials = creds };
    }

    /// <summary>Result of resolving cached or newly-provided login credentials.</summary>
    private sealed class CredentialResolution
    {
        /// <summary>
        /// Null when no usable credentials were obtained; the two flags then tell Login why.
        /// </summary>
        public UserCredentials Credentials { get; set; }
        public bool UsedBrowserLogin { get; set; }

        /// <summary>
        /// True when SSO explicitly rejected the cached refresh token, so the user is
        /// definitively logged out (as opposed to a recoverable local failure).
        /// </summary>
        public bool RefreshExpired { get; set; }
    }

    /// <summary>
    /// Returns the cached token if it is still valid; otherwise clears the cache and
    /// returns null so the caller fetches a fresh token.
    /// </summary>
    private string TryTakeValidCachedCommunityAccessToken()
    {
        // Reading, validating and clearing all happen under one lock, so a concurrent cache write
        // cannot slip in between the check and the clear.
        lock (communityAccessTokenLock)
        {
            var cachedToken = cachedCommunityAccessToken;
            if (string.IsNullOrEmpty(cachedToken))
                return null;

            // A token whose lifetime check fails or throws is removed, so the next call fetches a
            // fresh one.
            if (!IsCommunityAccessTokenStillValid(cachedToken))
            {
                cachedCommunityAccessToken = null;
                return null;
            }

            return cachedToken;
        }
    }

    private void TryCacheCommunityAccessToken(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
            return;

        try
        {
            // An already expired token still goes back to the caller but is not cached; a value
            // that cannot be read as a JWT throws here and is only logged.
            if (!Auth.CheckJwtLifetime(accessToken))
                return;

            lock (communityAccessTokenLock)
            {
                cachedCommunityAccessToken = accessToken;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Community access token is not cached (not a JWT or missing exp).");
        }
    }

    private bool IsCommunityAccessTokenStillValid(string accessToken)
    {
        try
        {
            return Auth.CheckJwtLifetime(accessToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Can't check community access token lifetime.");
            // An unreadable token is treated as expired.
            return false;
        }
    }

    private void ClearCachedCommunityAccessToken()
    {
        lock (communityAccessTokenLock)
            cachedCommunityAccessToken = null;
    }

    private void ApplyIdsForEnvironment(UserCredentials creds)
    {
        // Mode values other than Dev, Staging and Prod leave the ids exactly as loaded from the
        // saved file.
        switch (coreOptionsMonitor.CurrentValue.EnvMode)
        {
            case EnvMode.Dev:
                creds.PoolId = DevelopmentPoolId;
                creds.ClientId = DevelopmentClientId;
                break;
            case EnvMode.Staging:
                creds.PoolId = DevelopmentPoolId;
                creds.ClientId = DevelopmentClientId;
                break;
            case EnvMode.Prod:
                creds.PoolId = ProdPoolId;
                creds.ClientId = ProdClientId;
                break;
        }
    }
    #endregion // Helpers
}
