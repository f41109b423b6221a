/*
 * Manages the user's sign-in session: it loads saved credentials or waits for a browser login,
 * refreshes tokens, confirms the pool for the current environment, fetches the user's email and
 * display name, and raises logged-in, logged-out or sign-in-failed events. Login and
 * GetCredentialsOrLogin do the sign-in path, and LogOut clears memory, disk and the community
 * token cache. CheckAndRefreshAuthToken and GetAccessTokenAsync keep the access token fresh for
 * callers after login. Static fields hold the refresh task, the refresh flag, the browser-login
 * flag and one shared cancellation source, so every instance in the process shares them. An
 * options-change listener logs out when the environment changes.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Amazon.CognitoIdentityProvider.Model;
using System.Threading;
using System.Diagnostics;
using Zalsavex.Plugin.Core.Extensions;
using System.Threading.Tasks;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Authentication;

/// <summary>
/// Disposing detaches the options listener and empties the community token cache; the static
/// refresh and browser-login state is left as it is.
/// </summary>
public class AuthFlow : IAuthFlow, IDisposable
{
    private readonly ILogger<AuthFlow> logger;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IUserCredentialsService credentialsService;
    private readonly ITransport transport;
    private readonly IDisposable apiEndpointChangeTrackerDisposable;

    /// <summary>
    /// Created lazily on first use and then shared by every instance, so each login wait and
    /// refresh that uses CredentialsTokenSource.Token watches the same source.
    /// </summary>
    private static CancellationTokenSource? credentialsTokenSource;
    /// <summary>
    /// Holds the continuation of the last token refresh, so concurrent CheckAndRefreshAuthToken
    /// calls can await one refresh instead of each starting their own.
    /// </summary>
    private static Task? refreshingAuthTask;
    private static bool refreshingAuth;
    /// <summary>
    /// Set just before the default browser launch and cleared once WaitForCredentials returns or
    /// the launch throws; SafeLogin reads it to relaunch the browser instead of starting a second
    /// wait.
    /// </summary>
    private static bool isInBrowserLogin;
    /// <summary>
    /// Snapshot used by the OnChange callback as the "before" side of each comparison; the callback
    /// replaces it after every change.
    /// </summary>
    private CorePluginOptions previousCoreOptions;
    /// <summary>
    /// Guards only cachedCommunityAccessToken; the network fetch in GetCommunityAccessTokenAsync
    /// runs outside it.
    /// </summary>
    private readonly object communityAccessTokenLock = new();
    private string? cachedCommunityAccessToken;

    private static CancellationTokenSource CredentialsTokenSource
    {
        get
        {
            credentialsTokenSource ??= new CancellationTokenSource();
            return credentialsTokenSource;
        }
    }

    /// <summary>
    /// When set, replaces the default Process.Start launch in StartBrowserLogin; the default also
    /// sets isInBrowserLogin, which a replacement does not do.
    /// </summary>
    public static Action StartBrowserLoginAction { get; set; }

    public event IAuthFlow.OnLoggedInDelegate? OnLoggedIn;
    public event IAuthFlow.OnLoggedOutDelegate? OnLoggedOut;
    public event IAuthFlow.OnSignInFailedDelegate? OnSignInFailed;

    public AuthFlow(IOptionsMonitor<CorePluginOptions> coreOptionsMonitor, IUserCredentialsProvider userCredentialsProvider, IUserCredentialsService credentialsService, ITransport transport, ILogger<AuthFlow> logger)
    {
        this.coreOptionsMonitor = coreOptionsMonitor;
        this.userCredentialsProvider = userCredentialsProvider;
        this.credentialsService = credentialsService;
        this.transport = transport;
        this.logger = logger;

        previousCoreOptions = coreOptionsMonitor.CurrentValue;

        // The returned IDisposable is kept so Dispose can stop this callback.
        apiEndpointChangeTrackerDisposable = coreOptionsMonitor.OnChange((o, _) =>
        {
            var backendEndpointsChanged =
                !UriExtensions.UriEqual(previousCoreOptions.ApiEndpoint, o.ApiEndpoint) ||
                !UriExtensions.UriEqual(previousCoreOptions.HiveEndpoint, o.HiveEndpoint) ||
                !UriExtensions.UriEqual(previousCoreOptions.GrpcEndpoint, o.GrpcEndpoint) ||
                !UriExtensions.UriEqual(previousCoreOptions.GrpcWriteEndpoint, o.GrpcWriteEndpoint);

            // An EnvMode change forces a logout, because the saved credentials belong to the old
            // environment's pool. If only endpoint URIs change within the same EnvMode, the
            // session is kept and only the community token is dropped, since it came from the old
            // backend.
            if (RequiresLogoutForOptionsChange(previousCoreOptions, o))
            {
                LogOut(LogoutReason.EnvironmentChanged);
            }
            else if (backendEndpointsChanged)
            {
                ClearCachedCommunityAccessToken();
                logger.LogInformation(
                    "Backend endpoints changed within {Environment}. Preserving the current authentication session.",
                    o.EnvMode);
            }

            previousCoreOptions = o;
        });
    }

    /// <summary>
    /// Waits until token check is done (if it's running) and proceeds with the login.
    /// </summary>
    public async Task SafeLogin(bool launchBrowser = true)
    {
        // With a browser login already waiting, a second Login would start another
        // WaitForCredentials, so the browser is only opened again and the existing wait picks up
        // the result.
        if (launchBrowser && isInBrowserLogin)
        {
            logger.LogDebug("User already initiated browser login that hasn't finished, relaunching browser.");
            StartBrowserLogin();
            return;
        }

        var result = await Login(launchBrowser);
        if (!result)
        {
            logger.LogDebug("Login did not succeed.");
            // Logs out only if there is something to clear: a user in memory or a decryptable
            // saved file. With neither, a failed login raises no OnLoggedOut.
            var liveUser = userCredentialsProvider.IsUserLoggedIn || UserCredentialsHelper.LoadAndDecrypt() != null;
            if (liveUser) LogOut(LogoutReason.LoginFailed);
        }
    }

    public void StartBrowserLogin()
    {
        (StartBrowserLoginAction ?? StartBrowserLoginDefaultImplementation)();
    }

    public void LogOut(LogoutReason reason = LogoutReason.UserRequested)
    {
        // Credentials are read before SetCurrent(null) and DeleteCredentials so the log line can
        // still name the user.
        var creds = userCredentialsProvider.GetUserCredentials() ?? UserCredentialsHelper.LoadAndDecrypt();
        var email = creds?.Email ?? string.Empty;
        var displayName = creds?.UserDisplayName ?? string.Empty;
        var hadUser = !string.IsNullOrEmpty(email) || !string.IsNullOrEmpty(displayName) || userCredentialsProvider.IsUserLoggedIn;

        // In-memory state is cleared first, so even if deleting the saved file throws, the user is
        // logged out for this process.
        credentialsService.SetCurrent(null);

        try
        {
            UserCredentialsHelper.DeleteCredentials();
        }
        catch (Exception ex)
        {
            // Non-fatal: logout should still complete from in-memory state even if
            // the local cache could not be deleted from disk/keychain.
            logger.LogDebug(ex, "Could not delete cached credentials file during logout.");
        }

        ClearCachedCommunityAccessToken();

        if (hadUser)
        {
            logger.LogInformation(
                "User {Email} ({UserDisplayName}) logged out. Reason: {LogoutReason}.",
                email,
                displayName,
                reason);
        }
        else
        {
            logger.LogDebug("Auth state cleared. Reason: {LogoutReason}.", reason);
        }

        OnLoggedOut?.Invoke();
    }

    public async Task<bool> Login(bool launchBrowser = true)
    {
        try
        {
            // Example: with no saved file and launchBrowser false, the resolution comes back empty
            // with RefreshExpired false, so Login returns false and logs no error; SafeLogin then
            // logs out only if a user was still live.
            var resolution = await GetCredentialsOrLogin(launchBrowser);
            var usedBrowserLogin = resolution.UsedBrowserLogin;
            var userCredentials = resolution.Credentials;

            if (userCredentials == null)
            {
                // Only a rejected refresh token counts as an expired session; other failures in
                // GetCredentialsOrLogin return empty credentials without a logout.
                if (resolution.RefreshExpired)
                {
                    NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.SessionExpired, resolution.Exception));
                    LogOut(LogoutReason.CredentialsExpired);
                }
                else if (launchBrowser)
                {
                    logger.LogError("There was an error logging in/getting credentials.");
                }
                return false;
            }

            // (true, true) gives InteractiveBrowser, (true, false) gives SavedCredentials, and
            // (false, false) gives InitialSession; a browser login with launchBrowser false cannot
            // occur, because GetCredentialsOrLogin returns early without launching.
            var loginSource = ResolveLoginSource(launchBrowser, usedBrowserLogin);

            logger.LogInformation(
                "Applying Client and Pool Id for {Env} and refreshing access token.",
                coreOptionsMonitor.CurrentValue.EnvMode);

            // Pool and client ids are written onto the credentials before the refresh runs and
            // before IsAuthorizedInEnvironment reads PoolId.
            ApplyIdsForEnvironment(userCredentials);

            try
            {
                // Runs even if GetCredentialsOrLogin just refreshed, so the token is refreshed on
                // every successful Login.
                await Auth.RefreshTokensAsync(userCredentials, CredentialsTokenSource.Token);
                logger.LogInformation("Access token is received!");
            }
            catch (NotAuthorizedException ex)
            {
                logger.LogWarning(ex, "Refresh token is invalid or expired.");
                NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.SessionExpired, ex));
                LogOut(LogoutReason.CredentialsExpired);
                return false;
            }
            catch (Exception ex)
            {
                // Transient failure (network/API unavailable): fall back to the
                // cached access token so the user stays logged in while plugins reconnect.
                logger.LogWarning(ex, "Could not refresh access token; falling back to cached token.");
                if (string.IsNullOrEmpty(userCredentials.AccessToken))
                {
                    logger.LogError("No cached access token available.");
                    NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.ConnectionFailed, ex));
                    LogOut(LogoutReason.CredentialsExpired);
                    return false;
                }
            }

            // For Dev, Staging and Prod the PoolId written just above is the same literal this
            // check expects, so the check passes for those modes.
            if (!IsAuthorizedInEnvironment(userCredentials))
            {
                logger.LogWarning("Saved credentials authorization is not valid.");
                return false;
            }

            // Set user credentials early so GetUser works
            credentialsService.SetCurrent(userCredentials);

            // Get email and display name
            if (transport == null)
            {
                logger.LogCritical("Transport is not set");
                return false;
            }

            try
            {
                var userFromApi = await transport.GetUser(CancellationToken.None);
                userCredentials.Email = userFromApi.Email;
                userCredentials.UserDisplayName = userFromApi.DisplayName;

                // Saved only after the API reply; on the cached-info fallback path below, the file
                // is not rewritten.
                UserCredentialsHelper.SaveAndEncrypt(userCredentials);
            }
            catch (Exception ex)
            {
                // API unreachable during login: proceed with cached info if available.
                logger.LogWarning(ex, "Could not reach API to get user info; proceeding with cached credentials.");
                if (string.IsNullOrEmpty(userCredentials.UserDisplayName) ||
                    string.IsNullOrEmpty(userCredentials.Email))
                {
                    logger.LogError("No cached user info available and API is unreachable.");
                    NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.ConnectionFailed, ex));
                    return false;
                }
            }

            logger.LogInformation(
                "User {Email} ({UserDisplayName}) logged in. Source: {LoginSource}.",
                userCredentials.Email,
                userCredentials.UserDisplayName,
                loginSource);

            // Raised only once credentials are set as current and email and display name are
            // known, either from the API or from the cache.
            OnLoggedIn?.Invoke();

            return true;
        }
        catch (Exception ex)
        {
            // Catches anything not handled above, including failures in GetCredentialsOrLogin
            // itself, and reports it as a connection failure when launchBrowser is true.
            logger.LogError(ex, "There was an error logging/getting credentials.");
            NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.ConnectionFailed, ex));
            return false;
        }
    }

    /// <summary>
    /// Jwt token contains information about expiration date and time.
    /// This method checks timeframe and refreshes the token if it's expired.
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public async Task CheckAndRefreshAuthToken(CancellationToken cancellationToken)
    {
        // Throws rather than returning, so GetAccessTokenAsync also throws for a logged-out user.
        if (!userCredentialsProvider.IsUserLoggedIn)
        {
            throw new AuthException("Cannot send/receive without being logged in.");
        }

        // A refresh that was cancelled or faulted is dropped without awaiting it, so its exception
        // is not rethrown to later callers and a new refresh can start.
        if (refreshingAuth && refreshingAuthTask != null)
        {
            if (refreshingAuthTask.IsCanceled || refreshingAuthTask.IsFaulted)
            {
                refreshingAuth = false;
                refreshingAuthTask = null;
            }
            else
            {
                // After waiting, the credentials are read again below; if the other refresh
                // succeeded, their token passes the lifetime check and no second refresh starts.
                await refreshingAuthTask;
            }
        }

        var userCredentials = userCredentialsProvider.GetUserCredentials();
        if (userCredentials == null)
        {
            throw new AuthException("Cannot send/receive without being logged in.");
        }

        bool tokenExpired = !Auth.CheckJwtLifetime(userCredentials.AccessToken);
        if (tokenExpired)
        {
            refreshingAuth = true;
            logger.LogDebug("Token expired, refreshing auth.");

            // The continuation gets the caller's token, so if that token is cancelled before the
            // continuation runs, the returned task is cancelled and the await below throws.
            refreshingAuthTask = Auth.RefreshTokensAsync(userCredentials, cancellationToken).ContinueWith(t =>
            {
                // Cleared first, on every outcome, so a finished refresh never leaves the flag
                // stuck on.
                refreshingAuth = false;

                if (t.IsCanceled)
                {
                    logger.LogDebug("Token refresh was cancelled.");
                    return;
                }

                if (t.IsFaulted)
                {
                    // A rejected refresh token ends in a logout, and the continuation completes
                    // normally, so this caller's await does not throw; the credentials are gone by
                    // then.
                    if (t.Exception.InnerException is NotAuthorizedException)
                    {
                        logger.LogDebug("Refresh token is expired during token check.");
                        LogOut(LogoutReason.CredentialsExpired);
                        return;
                    }

                    // Log and rethrow so ContinueWith returns a faulted task;
                    // callers of CheckAndRefreshAuthToken must catch this.
                    logger.LogError(t.Exception.InnerException, "There was an error refreshing the tokens.");
                    throw new AuthException("There was an error refreshing the tokens.", t.Exception.InnerException);
                }

                logger.LogDebug("Token refresh success.");
            }, cancellationToken);

            // Other callers entering while this runs see refreshingAuth true and await this same
            // task at the top of the method.
            await refreshingAuthTask;
        }
    }

    /// <summary>
    /// Returns access_token If the token isn't expired. If the token is expired, tries to refresh the token and returns
    /// new access_token.
    /// </summary>
    /// <returns></returns>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // ConfigureAwait(false) keeps the rest of this method off the caller's context; the token
        // is read afresh after any refresh.
        await CheckAndRefreshAuthToken(cancellationToken).ConfigureAwait(false);
        var userCredentials = userCredentialsProvider.GetUserCredentials();
        return userCredentials?.AccessToken;
    }

    /// <summary>
    /// Community gRPC (get_teams / get_classrooms): reuse a cached token when its exp is still valid,
    /// otherwise fetch from the API and refresh the cache. Expired tokens are never returned.
    /// </summary>
    public async Task<string?> GetCommunityAccessTokenAsync(CancellationToken cancellationToken)
    {
        // Concurrent callers that both miss the cache each fetch a token, and whichever caches
        // last is kept.
        var cached = TryTakeValidCachedCommunityAccessToken();
        if (!string.IsNullOrEmpty(cached))
        {
            return cached;
        }

        // The fresh token is returned whether or not TryCacheCommunityAccessToken accepts it; only
        // empty values, tokens failing the lifetime check, and tokens whose check throws stay out
        // of the cache.
        var fresh = (await transport.GetCommunityAuthToken(cancellationToken)).AccessToken;
        TryCacheCommunityAccessToken(fresh);
        return fresh;
    }

    /// <summary>
    /// Evicts a cached token that no longer passes the lifetime check, so the next call goes to the
    /// API rather than rechecking it.
    /// </summary>
    private string? TryTakeValidCachedCommunityAccessToken()
    {
        lock (communityAccessTokenLock)
        {
            if (string.IsNullOrEmpty(cachedCommunityAccessToken))
            {
                return null;
            }

            if (!IsCommunityAccessTokenStillValid(cachedCommunityAccessToken))
            {
                cachedCommunityAccessToken = null;
                return null;
            }

            return cachedCommunityAccessToken;
        }
    }

    /// <summary>
    /// Runs the lifetime check outside the lock and takes the lock only for the assignment.
    /// </summary>
    private void TryCacheCommunityAccessToken(string? accessToken)
    {
        if (string.IsNullOrEmpty(accessToken))
        {
            return;
        }

        try
        {
            if (!Auth.CheckJwtLifetime(accessToken))
            {
                return;
            }

            lock (communityAccessTokenLock)
            {
                cachedCommunityAccessToken = accessToken;
            }
        }
        catch (Exception ex)
        {
            // A token that cannot be parsed is only left uncached, since the caller already holds
            // the value to return.
            logger.LogError(ex, "Community access token is not cached (not a JWT or missing exp).");
        }
    }

    /// <summary>
    /// Treats a token whose lifetime check throws as invalid instead of letting the exception reach
    /// the cache lookup.
    /// </summary>
    private bool IsCommunityAccessTokenStillValid(string accessToken)
    {
        try
        {
            return Auth.CheckJwtLifetime(accessToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Can't check community access token lifetime.");
            return false;
        }
    }

    private void ClearCachedCommunityAccessToken()
    {
        lock (communityAccessTokenLock)
        {
            cachedCommunityAccessToken = null;
        }
    }

    /// <summary>
    /// Endpoint changes alone return false here; the OnChange callback handles them separately.
    /// </summary>
    internal static bool RequiresLogoutForOptionsChange(CorePluginOptions previousOptions, CorePluginOptions currentOptions)
    {
        return previousOptions.EnvMode != currentOptions.EnvMode;
    }

    /// <summary>
    /// Any EnvMode other than Dev or Staging expects the production pool literal; a null
    /// credentials object compares as null and fails.
    /// </summary>
    private bool IsAuthorizedInEnvironment(UserCredentials userCredentials)
    {
        var poolId = coreOptionsMonitor.CurrentValue.EnvMode switch
        {
            EnvMode.Staging => "DEV_USER_POOL_ID",
            EnvMode.Dev => "DEV_USER_POOL_ID",
            _ => "PROD_USER_POOL_ID"
        };

        return string.Equals(userCredentials?.PoolId, poolId);
    }

    /// <summary>
    /// Sets isInBrowserLogin before Process.Start; if the launch throws, GetCredentialsOrLogin
    /// resets the flag in its catch.
    /// </summary>
    private void StartBrowserLoginDefaultImplementation()
    {
        isInBrowserLogin = true;
        Process.Start(new ProcessStartInfo(coreOptionsMonitor.CurrentValue.DesktopLoginUrl) { UseShellExecute = true });
    }

    private static AuthLoginSource ResolveLoginSource(bool launchBrowser, bool usedBrowserLogin)
    {
        if (usedBrowserLogin)
        {
            return AuthLoginSource.InteractiveBrowser;
        }

        return launchBrowser ? AuthLoginSource.SavedCredentials : AuthLoginSource.InitialSession;
    }

    /// <summary>
    /// When launchBrowser is false the login runs silently, so failures are logged but no
    /// OnSignInFailed event is raised.
    /// </summary>
    private void NotifySignInFailed(bool launchBrowser, SignInFailureInfo failure)
    {
        if (!launchBrowser)
        {
            return;
        }

        OnSignInFailed?.Invoke(failure);
    }

    /// <summary>
    /// An empty instance means "no credentials, not an expiry"; RefreshExpired together with
    /// Exception marks a rejected refresh token.
    /// </summary>
    private sealed class CredentialResolution
    {
        public UserCredentials? Credentials { get; set; }
        public bool UsedBrowserLogin { get; set; }
        public bool RefreshExpired { get; set; }
        public Exception? Exception { get; set; }
    }

    private async Task<CredentialResolution> GetCredentialsOrLogin(bool launchBrowser)
    {
        var userCredentials = UserCredentialsHelper.LoadAndDecrypt();
        var usedBrowserLogin = false;

        // Try browser login first
        if (userCredentials == null)
        {
            // Without saved credentials and with the browser not allowed, there is nothing to try,
            // so the empty result leads Login to return false quietly.
            if (!launchBrowser)
            {
                return new CredentialResolution();
            }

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

            // Blocks until credentials appear or the shared token source is cancelled; null means
            // nothing arrived, so UsedBrowserLogin stays false.
            userCredentials = await UserCredentialsHelper.WaitForCredentials(CredentialsTokenSource.Token);
            usedBrowserLogin = userCredentials != null;
            isInBrowserLogin = false;
            return new CredentialResolution { Credentials = userCredentials, UsedBrowserLogin = usedBrowserLogin };
        }

        // Refreshing here so access token is up to date
        // because UserCredentialsHelper.LoadAndDecrypt() can return expired token
        if (!string.IsNullOrEmpty(userCredentials.AccessToken) && !Auth.CheckJwtLifetime(userCredentials.AccessToken))
        {
            // Only a non-empty access token that fails the lifetime check is refreshed here; an
            // empty one passes through untouched and Login refreshes it later.
            logger.LogDebug("Access token expired, refreshing.");
            try
            {
                await Auth.RefreshTokensAsync(userCredentials, CredentialsTokenSource.Token);
            }
            catch (NotAuthorizedException ex)
            {
                logger.LogWarning("Refresh token is expired.");
                return new CredentialResolution { RefreshExpired = true, Exception = ex };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "There was an error refreshing the tokens.");
                return new CredentialResolution();
            }
        }

        // Tokens returned here may have come straight from disk without a refresh if they were
        // still within their lifetime.
        return new CredentialResolution { Credentials = userCredentials };
    }

    /// <summary>
    /// An EnvMode outside these three cases leaves PoolId and ClientId as they were loaded.
    /// </summary>
    private void ApplyIdsForEnvironment(UserCredentials creds)
    {
        switch (coreOptionsMonitor.CurrentValue.EnvMode)
        {
            case EnvMode.Dev:
                creds.PoolId = "DEV_USER_POOL_ID";
                creds.ClientId = "DEV_APP_CLIENT_ID";
                break;
            case EnvMode.Staging:
                creds.PoolId = "DEV_USER_POOL_ID";
                creds.ClientId = "DEV_APP_CLIENT_ID";
                break;
            case EnvMode.Prod:
                creds.PoolId = "PROD_USER_POOL_ID";
                creds.ClientId = "PROD_APP_CLIENT_ID";
                break;
        }
    }

    public void Dispose()
    {
        apiEndpointChangeTrackerDisposable?.Dispose();
        ClearCachedCommunityAccessToken();
        GC.SuppressFinalize(this);
    }
}
