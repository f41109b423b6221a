/*
 * Signs a desktop user in and out with Cognito-style credentials and keeps access tokens fresh for
 * later requests. Login gets credentials from the encrypted local store, or from a browser login
 * when allowed. It then forces a token refresh, checks the pool id against the current
 * environment, publishes the credentials, fetches the user profile and raises OnLoggedIn. Failures
 * go through NotifySignInFailed and often LogOut. CheckAndRefreshAuthToken shares one static
 * in-flight refresh across instances. An options subscription logs out on an EnvMode change and
 * only drops the per-instance, lock-guarded community token cache when endpoints move.
 */
using Amazon.CognitoIdentityProvider.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Options;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Authentication
{
    public class AuthFlow : IAuthFlow, IDisposable
    {
        private readonly ILogger<AuthFlow> logger;
        private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
        private readonly Plugin.Auth.IUserCredentialsProvider userCredentialsProvider;
        private readonly Plugin.Auth.IUserCredentialsService credentialsService;
        private readonly Transport.ITransport transport;
        private readonly IDisposable apiEndpointChangeTrackerDisposable;

        /// <summary>
        /// Static, so the token source, the refresh task and both flags below are shared by every
        /// AuthFlow instance in the process.
        /// </summary>
        private static CancellationTokenSource credentialsTokenSource;
        /// <summary>
        /// Created lazily on first read; its token is passed to forced refreshes in Login and to
        /// the browser-login wait.
        /// </summary>
        private static CancellationTokenSource CredentialsTokenSource => credentialsTokenSource ??= new CancellationTokenSource();
        /// <summary>
        /// The task holds the refresh started by CheckAndRefreshAuthToken; the flag is set before
        /// that refresh starts and cleared in its continuation, and a waiter resets both when it
        /// finds the task cancelled or faulted.
        /// </summary>
        private static Task refreshingAuthTask = null;
        private static bool refreshingAuth = false;
        /// <summary>
        /// True from the moment the default launcher runs until GetCredentialsOrLogin stops
        /// waiting; SafeLogin uses it to reopen the browser instead of starting a second wait.
        /// </summary>
        private static bool isInBrowserLogin = false;
        /// <summary>
        /// When set, replaces the default Process.Start launcher for every instance; a replacement
        /// does not set isInBrowserLogin, so SafeLogin's relaunch shortcut only follows the default
        /// launcher.
        /// </summary>
        public static Action StartBrowserLoginAction { get; set; }

        /// <summary>
        /// Snapshot that each options-change callback compares against and then replaces, so every
        /// comparison is with the last values seen.
        /// </summary>
        private CorePluginOptions previousCoreOptions;
        // Cached community token; guarded by communityAccessTokenLock; cleared on logout.
        private string cachedCommunityAccessToken;
        private readonly object communityAccessTokenLock = new();

        public event IAuthFlow.OnLoggedInDelegate OnLoggedIn;
        public event IAuthFlow.OnLoggedOutDelegate OnLoggedOut;
        public event IAuthFlow.OnSignInFailedDelegate OnSignInFailed;

        public AuthFlow(IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
            Plugin.Auth.IUserCredentialsProvider userCredentialsProvider,
            Plugin.Auth.IUserCredentialsService credentialsService,
            Transport.ITransport transport,
            ILogger<AuthFlow> logger)
        {
            this.coreOptionsMonitor = coreOptionsMonitor;
            this.userCredentialsProvider = userCredentialsProvider;
            this.credentialsService = credentialsService;
            this.transport = transport;
            this.logger = logger;

            // Taken before subscribing so the first change is compared with the values at
            // construction.
            previousCoreOptions = coreOptionsMonitor.CurrentValue;
            // The registration handle is kept so Dispose can stop these callbacks.
            apiEndpointChangeTrackerDisposable = coreOptionsMonitor.OnChange((o, _) =>
            {
                // For example, the same EnvMode with a different HiveEndpoint sets this true but
                // keeps the session; Prod to Staging logs out whether or not endpoints moved,
                // because the environment check is tested first.
                bool endpointChanged =
                    !previousCoreOptions.ApiEndpoint.UriEqual(o.ApiEndpoint) ||
                    !previousCoreOptions.HiveEndpoint.UriEqual(o.HiveEndpoint) ||
                    !previousCoreOptions.GrpcEndpoint.UriEqual(o.GrpcEndpoint) ||
                    !previousCoreOptions.GrpcWriteEndpoint.UriEqual(o.GrpcWriteEndpoint);

                if (RequiresLogoutForOptionsChange(previousCoreOptions, o))
                {
                    LogOut(LogoutReason.EnvironmentChanged);
                }
                else if (endpointChanged)
                {
                    // Same env but different endpoints - clear cached token, preserve session.
                    ClearCachedCommunityAccessToken();
                    logger.LogInformation(
                        "Backend endpoints changed within {Environment}. Preserving the current authentication session.",
                        o.EnvMode);
                }

                previousCoreOptions = o;
            });
        }

        public void Dispose()
        {
            // Stops options callbacks, then drops the cached community token; static refresh state
            // and stored credentials are left as they are.
            apiEndpointChangeTrackerDisposable?.Dispose();
            ClearCachedCommunityAccessToken();
            GC.SuppressFinalize(this);
        }

        public async Task SafeLogin(bool launchBrowser = true)
        {
            // Taken only when a browser launch is requested and an earlier one has not finished:
            // the browser is reopened and this call returns at once, leaving the pending wait to
            // complete that login.
            if (launchBrowser && isInBrowserLogin)
            {
                logger.LogDebug("User already initiated browser login that hasn't finished, relaunching browser.");
                StartBrowserLogin();
                return;
            }

            bool loginResult = await Login(launchBrowser);

            if (loginResult) return;

            logger.LogDebug("Login did not succeed.");

            // A failed login may leave a provider session or a saved credentials file behind;
            // either one is cleared through a LoginFailed logout.
            if (userCredentialsProvider.IsUserLoggedIn || UserCredentialsHelper.LoadAndDecrypt() != null)
                LogOut(LogoutReason.LoginFailed);
        }



        /// <summary>
        /// Exceptions from the launcher reach the caller; GetCredentialsOrLogin catches and logs
        /// them.
        /// </summary>
        public void StartBrowserLogin()
        {
            (StartBrowserLoginAction ?? StartBrowserLoginDefaultImplementation).Invoke();
        }


        public void LogOut(LogoutReason reason = LogoutReason.UserRequested)
        {
            // Credentials are read before anything is cleared, from the provider first and the
            // saved file second, so the log can name who left.
            UserCredentials creds = userCredentialsProvider.GetUserCredentials()
                ?? UserCredentialsHelper.LoadAndDecrypt();

            string displayName = creds?.UserDisplayName ?? string.Empty;
            // Any email, display name or provider login counts as a session; with none, the reset
            // is logged only at debug level.
            bool hadSession = !string.IsNullOrEmpty(creds?.Email) ||
                              !string.IsNullOrEmpty(displayName) ||
                              userCredentialsProvider.IsUserLoggedIn;

            // The service is cleared before the file so in-memory state drops even if deletion
            // throws.
            credentialsService.SetCurrent(null);

            try
            {
                UserCredentialsHelper.DeleteCredentials();
            }
            catch (Exception ex)
            {
                // A failed delete is only logged, so the cache clear and OnLoggedOut still run.
                logger.LogDebug(ex, "Could not delete cached credentials file during logout.");
            }

            ClearCachedCommunityAccessToken();

            if (hadSession)
            {
                logger.LogInformation(
                    "User {Email} ({UserDisplayName}) logged out. Reason: {LogoutReason}.",
                    creds?.Email ?? string.Empty,
                    displayName,
                    reason);
            }
            else
            {
                logger.LogDebug("Auth state cleared. Reason: {LogoutReason}.", reason);
            }

            // Raised on every call, with or without a previous session.
            OnLoggedOut?.Invoke();
        }

        public async Task<bool> Login(bool launchBrowser = true)
        {
            try
            {
                // Yields saved credentials, browser-delivered credentials or an empty result;
                // CredentialResolution describes how each case is marked.
                var resolution = await GetCredentialsOrLogin(launchBrowser);
                bool usedBrowserLogin = resolution.UsedBrowserLogin;
                Plugin.Auth.UserCredentials creds = resolution.Credentials;

                if (creds == null)
                {
                    if (resolution.RefreshExpired)
                    {
                        // Silent restore failed because the Cognito refresh
                        // token expired. Treat the same as a successful
                        // sign-out so the plugin UI is consistent.
                        NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.SessionExpired, resolution.Exception));
                        LogOut(LogoutReason.CredentialsExpired);
                    }
                    else if (launchBrowser)
                    {
                        // User explicitly clicked Log In; name the failure so the UI can say what went wrong.
                        logger.LogError("There was an error logging in/getting credentials.");
                    }
                    // Silent attempts while logged out / offline log no error.
                    return false;
                }

                AuthLoginSource loginSource = ResolveLoginSource(launchBrowser, usedBrowserLogin);

                logger.LogInformation("Applying Client and Pool Id for {Env} and refreshing access token.", coreOptionsMonitor.CurrentValue.EnvMode);
                // Pool and client ids come from the current EnvMode and are written before the
                // refresh is called with these credentials and before IsAuthorizedInEnvironment
                // checks the pool id.
                ApplyIdsForEnvironment(creds);

                try
                {
                    // Forced even when GetCredentialsOrLogin has just refreshed these same
                    // credentials.
                    await Plugin.Auth.Auth.RefreshTokensAsync(creds, CredentialsTokenSource.Token, force: true);
                    logger.LogInformation("Access token is received!");
                }
                catch (NotAuthorizedException nae)
                {
                    // The refresh token was rejected, so the session is reported expired and
                    // cleared.
                    logger.LogWarning(nae, "Refresh token is invalid or expired.");
                    NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.SessionExpired, nae));
                    LogOut(LogoutReason.CredentialsExpired);
                    return false;
                }
                catch (Exception ex)
                {
                    // Any other refresh failure is tolerated when a cached access token exists,
                    // and login continues with that token.
                    logger.LogWarning(ex, "Could not refresh access token; falling back to cached token.");
                    if (string.IsNullOrEmpty(creds.AccessToken))
                    {
                        logger.LogError("No cached access token available.");
                        NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.ConnectionFailed, ex));
                        LogOut(LogoutReason.CredentialsExpired);
                        return false;
                    }
                }

                // Compares the pool id written above with the one expected for the environment
                // that is current now; options are read again after the await, so an environment
                // switch during the refresh makes this fail, with no failure event or logout.
                if (!IsAuthorizedInEnvironment(creds))
                {
                    logger.LogWarning("Saved credentials authorization is not valid.");
                    return false;
                }

                // Credentials become current here, before the profile fetch, and are not removed
                // by this method if that fetch fails below.
                credentialsService.SetCurrent(creds);

                if (transport == null)
                {
                    logger.LogCritical("Transport is not set");
                    return false;
                }

                try
                {
                    // On success the profile replaces the stored email and display name and the
                    // credentials are saved encrypted again, so a later start without API access
                    // can pass the check below.
                    var user = await transport.GetUser(CancellationToken.None);
                    // IMPORTANT: update both email and displayName in credentials
                    creds.Email = user.Email;
                    creds.UserDisplayName = user.DisplayName;
                    UserCredentialsHelper.SaveAndEncrypt(creds);
                }
                catch (Exception ex)
                {
                    // Network unreachable, API down, or backend error.
                    // We already have valid Cognito tokens - try to use the
                    // cached email and display name (loaded by
                    // GetCredentialsOrLogin) before failing the startup.
                    logger.LogWarning(ex, "Could not reach API to get user info; proceeding with cached credentials.");
                    // Both fields must be non-empty; if either is missing, the login ends with
                    // ConnectionFailed.
                    if (string.IsNullOrEmpty(creds.UserDisplayName) || string.IsNullOrEmpty(creds.Email))
                    {
                        logger.LogError("No cached user info available and API is unreachable.");
                        NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.ConnectionFailed, ex));
                        return false;
                    }
                }

                logger.LogInformation(
                    "User {Email} ({UserDisplayName}) logged in. Source: {LoginSource}.",
                    creds.Email,
                    creds.UserDisplayName,
                    loginSource);
                OnLoggedIn?.Invoke();

                return true;
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner handlers, including from
                // GetCredentialsOrLogin, SaveAndEncrypt's caller path and OnLoggedIn handlers, and
                // reports it as ConnectionFailed.
                logger.LogError(ex, "There was an error logging/getting credentials.");
                NotifySignInFailed(launchBrowser, new SignInFailureInfo(SignInFailureKind.ConnectionFailed, ex));
                return false;
            }
        }

        public async Task CheckAndRefreshAuthToken(CancellationToken cancellationToken)
        {
            // A session is required; callers get AuthException instead of an unauthenticated
            // request.
            if (!userCredentialsProvider.IsUserLoggedIn)
                throw new AuthException("Cannot send/receive without being logged in.");

            // Joins a refresh another caller already started instead of starting a second one; a
            // refresh that ended cancelled or faulted is forgotten so this caller can try again.
            // Credentials are reread and rechecked afterwards, so a successful shared refresh
            // normally means no new one starts.
            if (refreshingAuth && refreshingAuthTask != null)
            {
                if (refreshingAuthTask.IsCanceled || refreshingAuthTask.IsFaulted)
                {
                    refreshingAuth = false;
                    refreshingAuthTask = null;
                }
                else
                    await refreshingAuthTask;
            }

            var credentials = userCredentialsProvider.GetUserCredentials();
            if (credentials == null)
                throw new AuthException("Cannot send/receive without being logged in.");

            // A false result is treated as expired and triggers a forced refresh; 60 is the
            // argument used for every lifetime check in this class.
            bool success = Plugin.Auth.Auth.CheckJwtLifetime(credentials.AccessToken, 60);

            if (!success)
            {
                refreshingAuth = true;
                logger.LogDebug("Token expired, refreshing auth.");

                // The awaited task is the continuation, not the refresh itself, so the
                // continuation's outcome is what callers see.
                refreshingAuthTask =
                    Plugin.Auth.Auth.RefreshTokensAsync(credentials, cancellationToken, force: true).ContinueWith(t =>
                    {
                        refreshingAuth = false;

                        if (t.IsCanceled)
                        {
                            logger.LogDebug("Token refresh was cancelled.");
                        }
                        else if (t.IsFaulted)
                        {
                            // An expired refresh token logs the user out and the continuation
                            // completes normally, so the awaiting caller gets no exception.
                            if (t.Exception.InnerException is NotAuthorizedException)
                            {
                                logger.LogDebug("Refresh token is expired during token check.");
                                LogOut(LogoutReason.CredentialsExpired);
                            }
                            else
                            {
                                logger.LogError(t.Exception.InnerException, "There was an error refreshing the tokens.");
                                // Throwing here faults the awaited continuation, so the caller
                                // receives AuthException wrapping the refresh error.
                                throw new AuthException("There was an error refreshing the tokens.",
                                    t.Exception.InnerException);
                            }
                        }
                        else
                        {
                            logger.LogDebug("Token refresh success.");
                        }
                    }, cancellationToken);

                // Throws TaskCanceledException if the caller's token cancelled the continuation
                // before it ran; refreshingAuth then stays true until the next caller finds the
                // cancelled task and resets both fields.
                await refreshingAuthTask;
            }
        }



        public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            // Rereads the provider after the check so a token refreshed by it is returned; the
            // null-conditional yields null when the provider then has no credentials.
            await CheckAndRefreshAuthToken(cancellationToken).ConfigureAwait(false);
            return userCredentialsProvider.GetUserCredentials()?.AccessToken;
        }

        // Caches the community token for its JWT expiry so every call doesn't hit the backend.
        public async Task<string> GetCommunityAccessTokenAsync(CancellationToken cancellationToken)
        {
            // A cache hit skips the backend call; an expired entry is evicted inside the lookup.
            string cached = TryTakeValidCachedCommunityAccessToken();
            if (!string.IsNullOrEmpty(cached))
                return cached;

            // The fetched token is returned whether or not it gets cached; concurrent misses may
            // each fetch, and the last valid one stored stays cached.
            string accessToken = (await transport.GetCommunityAuthToken(cancellationToken)).AccessToken;
            TryCacheCommunityAccessToken(accessToken);
            return accessToken;
        }

        /// <summary>
        /// Only an EnvMode difference forces logout; endpoint differences are handled in the change
        /// callback without one.
        /// </summary>
        internal static bool RequiresLogoutForOptionsChange(CorePluginOptions previousOptions, CorePluginOptions currentOptions) =>
            previousOptions.EnvMode != currentOptions.EnvMode;

        private bool IsAuthorizedInEnvironment(Plugin.Auth.UserCredentials userCredentials)
        {
            // Staging and Dev expect the same pool id string, matching ApplyIdsForEnvironment; any
            // other value, including Prod, expects the prod pool.
            var poolId = coreOptionsMonitor.CurrentValue.EnvMode switch
            {
                EnvMode.Staging => "<dev-user-pool-id>",
                EnvMode.Dev => "<dev-user-pool-id>",
                _ => "<prod-user-pool-id>"
            };

            // Null credentials or a null pool id compare unequal, giving false.
            return string.Equals(userCredentials?.PoolId, poolId);
        }

        private void StartBrowserLoginDefaultImplementation()
        {
            // Set before the launch, and cleared by GetCredentialsOrLogin if Process.Start throws;
            // UseShellExecute lets the operating system open the URL in the default browser
            // instead of treating it as an executable path.
            isInBrowserLogin = true;
            // Open the desktop login page in the user's default browser.
            Process.Start(new ProcessStartInfo(coreOptionsMonitor.CurrentValue.DesktopLoginUrl)
            {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Browser use wins; otherwise a silent attempt is InitialSession. For example,
        /// launchBrowser true with usedBrowserLogin false means saved credentials were found,
        /// giving SavedCredentials.
        /// </summary>
        private static AuthLoginSource ResolveLoginSource(bool launchBrowser, bool usedBrowserLogin)
        {
            if (usedBrowserLogin) return AuthLoginSource.InteractiveBrowser;
            if (!launchBrowser) return AuthLoginSource.InitialSession;
            return AuthLoginSource.SavedCredentials;
        }

        private void NotifySignInFailed(bool launchBrowser, SignInFailureInfo failure)
        {
            // Only user-initiated sign-in failures are reported; silent attempts stay quiet.
            if (!launchBrowser)
            {
                return;
            }

            OnSignInFailed?.Invoke(failure);
        }

        /// <summary>
        /// All defaults mean nothing was found or a non-expiry error occurred; RefreshExpired with
        /// Exception marks a rejected refresh token; Credentials set lets Login continue, with
        /// UsedBrowserLogin telling how they were obtained.
        /// </summary>
        private sealed class CredentialResolution
        {
            public Plugin.Auth.UserCredentials Credentials { get; set; }
            public bool UsedBrowserLogin { get; set; }
            public bool RefreshExpired { get; set; }
            public Exception Exception { get; set; }
        }

        // Loads the cached credentials and refreshes an expired access token. Without
        // cached credentials, starts the browser login and waits for the credentials to
        // be handed back; with `launchBrowser == false` nothing more is tried.
        private async Task<CredentialResolution> GetCredentialsOrLogin(bool launchBrowser)
        {
            var creds = UserCredentialsHelper.LoadAndDecrypt();

            if (creds == null)
            {
                if (!launchBrowser)
                {
                    // No cached session and no browser launch - nothing more to try.
                    return new CredentialResolution();
                }

                UserCredentials waitedCreds;
                try
                {
                    // A launch error ends the attempt and clears the in-progress flag, so
                    // SafeLogin's relaunch shortcut is not taken next time.
                    StartBrowserLogin();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "There was an error while trying to open the browser.");
                    isInBrowserLogin = false;
                    return new CredentialResolution();
                }

                // Waits on the shared static token source, so waits in every instance observe the
                // same cancellation.
                waitedCreds = await UserCredentialsHelper.WaitForCredentials(CredentialsTokenSource.Token);

                isInBrowserLogin = false;
                // UsedBrowserLogin is true only when credentials arrived, so a null result reads
                // as a plain failure in Login.
                return new CredentialResolution { Credentials = waitedCreds, UsedBrowserLogin = waitedCreds != null };
            }

            // Refreshes only a non-empty token that fails the lifetime check; an empty token skips
            // this and reaches Login, where the forced refresh or the cached-token check decides.
            if (!string.IsNullOrEmpty(creds.AccessToken) && !Plugin.Auth.Auth.CheckJwtLifetime(creds.AccessToken, 60))
            {
                logger.LogDebug("Access token expired, refreshing.");
                try
                {
                    await Plugin.Auth.Auth.RefreshTokensAsync(creds, CredentialsTokenSource.Token, force: true);
                }
                catch (NotAuthorizedException nae)
                {
                    logger.LogWarning("Refresh token is expired.");
                    // Marked separately so Login reports SessionExpired and logs out instead of
                    // failing quietly.
                    return new CredentialResolution { RefreshExpired = true, Exception = nae };
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "There was an error refreshing the tokens.");
                    // Login neither logs out nor raises a failure event for this empty result.
                    return new CredentialResolution();
                }
            }

            return new CredentialResolution { Credentials = creds };
        }
        // ---- Community token cache ----
        // Reads/writes guarded by communityAccessTokenLock; logout and endpoint changes clear the cache.

        private string TryTakeValidCachedCommunityAccessToken()
        {
            // The read and the eviction share the lock used by the store and clear paths.
            lock (communityAccessTokenLock)
            {
                string token = cachedCommunityAccessToken;
                if (string.IsNullOrEmpty(token))
                {
                    return null;
                }

                // An expired or unparsable token is dropped so the next caller fetches a fresh
                // one.
                if (!IsCommunityAccessTokenStillValid(token))
                {
                    cachedCommunityAccessToken = null;
                    return null;
                }

                return token;
            }
        }

        private void TryCacheCommunityAccessToken(string accessToken)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                return;
            }

            try
            {
                // A token that already fails the lifetime check still goes back to the caller but
                // is not stored.
                if (!Plugin.Auth.Auth.CheckJwtLifetime(accessToken, 60))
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
                // A lifetime check that throws leaves the token uncached, but the caller still
                // receives it.
                logger.LogError(ex, "Community access token is not cached (not a JWT or missing exp).");
            }
        }

        private bool IsCommunityAccessTokenStillValid(string accessToken)
        {
            try
            {
                // Any exception is logged and counts as invalid, which evicts the cached token.
                return Plugin.Auth.Auth.CheckJwtLifetime(accessToken, 60);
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

        // Applies the Cognito pool/client for the current environment onto credentials.
        private void ApplyIdsForEnvironment(Plugin.Auth.UserCredentials creds)
        {
            // Staging gets the same ids as Dev; an EnvMode outside these three cases leaves the
            // credentials unchanged.
            switch (coreOptionsMonitor.CurrentValue.EnvMode)
            {
                case EnvMode.Dev:
                    creds.PoolId = "<dev-user-pool-id>";
                    creds.ClientId = "<dev-app-client-id>";
                    break;
                case EnvMode.Staging:
                    creds.PoolId = "<dev-user-pool-id>";
                    creds.ClientId = "<dev-app-client-id>";
                    break;
                case EnvMode.Prod:
                    creds.PoolId = "<prod-user-pool-id>";
                    creds.ClientId = "<prod-app-client-id>";
                    break;
            }
        }
    }
}
