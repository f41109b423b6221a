/*
 * Signs the user in and keeps the session valid. Login takes the saved encrypted credentials, or
 * opens the browser login page and waits for the credentials file. It then fills in environment
 * ids and tokens when needed, checks that the pool matches the current environment, and fetches a
 * missing name or email through Transport. CheckAndRefreshAuthToken renews tokens that
 * Auth.Auth.CheckJwtLifetime rejects, and concurrent callers share one in-flight refresh. The
 * token source, refresh task and browser-login flag are static, so every AuthFlow instance shares
 * them, and a change of API or Hive endpoint logs the user out.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Logging;
using Zalsavex.Plugin.Core.Options;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core;

public class AuthFlow : IAuthFlow, IDisposable
{
    private readonly ILogger logger;
    private readonly IOptionsMonitor<CorePluginOptions> coreOptionsMonitor;
    private readonly IUserCredentialsProvider userCredentialsProvider;
    private readonly IUserCredentialsService credentialsService;
    private readonly IDisposable? apiEndpointChangeTrackerDisposable;
    /// <summary>
    /// Created lazily on first access through CredentialsTokenSource; its token bounds the wait for
    /// the credentials file and the refreshes done inside Login.
    /// </summary>
    private static CancellationTokenSource? credentialsTokenSource;
    /// <summary>
    /// refreshingAuthTask and refreshingAuth let a caller that arrives during a refresh await the
    /// same task instead of starting a second one.
    /// </summary>
    private static Task? refreshingAuthTask;
    private static bool refreshingAuth;
    /// <summary>
    /// True from the browser launch in the default implementation until WaitForCredentials ends;
    /// SafeLogin reads it to avoid starting a second wait.
    /// </summary>
    private static bool isInBrowserLogin;
    private CorePluginOptions previousCoreOptions;

    private static CancellationTokenSource CredentialsTokenSource
    {
        get
        {
            if (credentialsTokenSource == null)
            {
                credentialsTokenSource = new CancellationTokenSource();
            }

            return credentialsTokenSource;
        }
    }

    /// <summary>
    /// When set, this replaces the default Process.Start launch; a custom action does not set
    /// isInBrowserLogin itself.
    /// </summary>
    public static Action? StartBrowserLoginAction { get; set; }

    /// <summary>
    /// Needed only when credentials lack a display name or email; without it Login then fails.
    /// </summary>
    public ITransport? Transport { get; set; }

    public AuthFlow(
        IOptionsMonitor<CorePluginOptions> coreOptionsMonitor,
        IUserCredentialsProvider userCredentialsProvider,
        IUserCredentialsService credentialsService,
        Logging.ILoggerFactory loggerFactory)
    {
        this.coreOptionsMonitor = coreOptionsMonitor;
        this.userCredentialsProvider = userCredentialsProvider;
        this.credentialsService = credentialsService;
        logger = loggerFactory.GetCurrentClassLogger();

        previousCoreOptions = this.coreOptionsMonitor.CurrentValue;
        // o is the new options value; the comparison is against the stored snapshot, so
        // credentials issued for one endpoint pair are dropped when either endpoint changes, and
        // the snapshot is updated after each notification.
        this.apiEndpointChangeTrackerDisposable =
            this.coreOptionsMonitor.OnChange((o, n) =>
            {
                if (!previousCoreOptions.ApiEndpoint.Equals(o.ApiEndpoint) ||
                    !previousCoreOptions.HiveEndpoint.Equals(o.HiveEndpoint))
                {
                    this.LogOut();
                }

                previousCoreOptions = o;
            });
    }

    public void Dispose()
    {
        // Unregistering the listener stops a disposed instance from still calling LogOut on later
        // option changes.
        apiEndpointChangeTrackerDisposable?.Dispose();
        GC.SuppressFinalize(this);
    }

    public async Task SafeLogin(bool launchBrowser = true)
    {
        if (launchBrowser && isInBrowserLogin)
        {
            // If we try to Login without launching it might create a race condition
            // with the currently awaited TaskCompletionSource resulting in a deadlock
            logger.LogDebug("User already initiated browser login that hasn't finished, relaunching browser.");
            // The pending WaitForCredentials is left running and will pick up the file that this
            // relaunched login writes.
            StartBrowserLogin();
        }
        else
        {
            if (await Login(launchBrowser))
            {
                var userCredentials = userCredentialsProvider.GetUserCredentials();

                logger.LogInformation(
                    "User {UserName} ({UserId}) is logged in.",
                    userCredentials?.UserDisplayName,
                    userCredentials?.ClientId);
            }
            else
            {
                logger.LogDebug("Not logged in.");

                // A failed login clears both memory and the file, so the next attempt with
                // launchBrowser starts from the browser.
                LogOut();
            }
        }
    }

    public void StartBrowserLogin()
    {
        (StartBrowserLoginAction ?? StartBrowserLoginDefaultImplementation).Invoke();
    }

    public void LogOut()
    {
        // Listeners are notified first, then the in-memory credentials and the encrypted file are
        // removed.
        PluginEvents.NotifyLogOut();
        credentialsService.SetCurrent(null);
        UserCredentialsHelper.DeleteCredentials();
    }

    public async Task<bool> Login(bool launchBrowser = true)
    {
        try
        {
            // Null means no saved credentials with launchBrowser false, a failed browser launch,
            // an empty or unreadable file after waiting, or a failed token refresh.
            var userCredentials = await GetCredentialsOrLogin(launchBrowser);

            if (userCredentials == null)
            {
                if (launchBrowser)
                {
                    this.logger.LogError("There was an error logging in/getting credentials.");
                }

                return false;
            }

            if (string.IsNullOrEmpty(userCredentials.AccessToken))
            {
                this.logger.LogInformation("Credentials doesn't contain access token. Applying Client and Pool Id for {Env}", this.coreOptionsMonitor.CurrentValue.EnvMode);
                // Credentials without an access token first get the pool and client ids for the
                // current EnvMode, which the refresh below relies on.
                this.ApplyIdsForEnvironment(userCredentials);

                this.logger.LogInformation("Requesting access token...");
                await Auth.Auth.RefreshTokensAsync(userCredentials, CredentialsTokenSource.Token, true);
                this.logger.LogInformation("Access token is received!");
            }

            // The credentials are set before the environment check, so on a mismatch they stay
            // current until SafeLogin's LogOut clears them.
            this.credentialsService.SetCurrent(userCredentials);

            // For example, credentials holding the Prod pool id while EnvMode is Dev fail here and
            // Login returns false.
            if (!IsAuthorizedInEnvironment(userCredentials))
            {
                this.logger.LogWarning("Saved credentials authorization is not valid.");
                return false;
            }

            if (string.IsNullOrEmpty(userCredentials.UserDisplayName) || string.IsNullOrEmpty(userCredentials.Email))
            {
                this.logger.LogInformation("Credentials do not contain user name or email. Requesting...");

                if (this.Transport == null)
                {
                    this.logger.LogCritical("Transport is not set");
                    return false;
                }

                var user = await this.Transport.GetUser();
                userCredentials.Email = user.Email;
                userCredentials.UserDisplayName = user.DisplayName;

                // The fetched profile is written back to the encrypted file, so later logins skip
                // the GetUser call.
                UserCredentialsHelper.SaveAndEncrypt(userCredentials);
            }

            this.logger.LogDebug("Login succeeded!");

            PluginEvents.NotifyLogin();

            return true;
        }
        catch (Exception ex)
        {
            // Exceptions from the refresh, GetUser or saving all end here as a false result.
            this.logger.LogError(ex, "There was an error logging/getting credentials.");
            return false;
        }
    }

    public async Task CheckAndRefreshAuthToken(CancellationToken cancellationToken)
    {
        if (!userCredentialsProvider.IsUserLoggedIn)
        {
            throw new AuthException("Cannot send/receive without being logged in.");
        }

        // Wait for previous auth refresh operation to finish (and check if the token we get is valid again)
        if (refreshingAuth && refreshingAuthTask != null)
        {
            await refreshingAuthTask;
        }

        // The credentials are read again after the wait, because a refresh that hit
        // NotAuthorizedException has logged out and cleared them.
        var currentCredentials = userCredentialsProvider.GetUserCredentials();
        if (currentCredentials == null)
        {
            throw new AuthException("Cannot send/receive without being logged in.");
        }

        if (!Auth.Auth.CheckJwtLifetime(currentCredentials.AccessToken, 60))
        {
            refreshingAuth = true;
            this.logger.LogDebug("Token expired, refreshing auth.");
            // The continuation clears refreshingAuth on every path. A rejected refresh token logs
            // out and completes without error, and other faults are rethrown as AuthException.
            // CancellationToken.None keeps the continuation from being cancelled.
            refreshingAuthTask = Auth.Auth.RefreshTokensAsync(currentCredentials, cancellationToken, true).ContinueWith(t =>
            {
                if (!t.IsFaulted)
                {
                    refreshingAuth = false;
                    this.logger.LogDebug("Token refresh success.");
                    return;
                }

                if (t.Exception.InnerException is Amazon.CognitoIdentityProvider.Model.NotAuthorizedException)
                {
                    this.logger.LogInformation("Refresh token is expired! Signing out...");

                    refreshingAuth = false;
                    LogOut();
                }
                else
                {
                    this.logger.LogError(
                        t.Exception.InnerException,
                        "There was an error refreshing the tokens.");

                    refreshingAuth = false;

                    throw new AuthException("There was an error refreshing the tokens.", t.Exception.InnerException);
                }
            }, CancellationToken.None);
            
            // Awaiting the continuation brings its AuthException to this caller.
            await refreshingAuthTask;
        }
    }

    private bool IsAuthorizedInEnvironment(UserCredentials? userCredentials)
    {
        // Dev and Staging expect the same pool id, and every other mode expects the Prod one.
        var poolId = this.coreOptionsMonitor.CurrentValue.EnvMode switch
        {
            EnvMode.Dev => "<DEV_USER_POOL_ID>",
            EnvMode.Staging => "<DEV_USER_POOL_ID>",
            _ => "<PROD_USER_POOL_ID>",
        };

        return string.Equals(userCredentials?.PoolId, poolId);
    }

    private void StartBrowserLoginDefaultImplementation()
    {
        isInBrowserLogin = true;
        // UseShellExecute hands the URL to the operating system, which opens it in the default
        // browser.
        Process.Start(
            new ProcessStartInfo(coreOptionsMonitor.CurrentValue.DesktopLoginUrl)
                { UseShellExecute = true });
    }

    private async Task<UserCredentials?> GetCredentialsOrLogin(bool launchBrowser = true)
    {
        var creds = UserCredentialsHelper.LoadAndDecrypt();
        if (creds == null)
        {
            if (launchBrowser)
            {
                try
                {
                    StartBrowserLogin();
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "There was an error while trying to open the browser.");
                    // The flag is reset here because no wait will follow to clear it in its
                    // finally block.
                    isInBrowserLogin = false;
                    return null;
                }

                try
                {
                    var loadedInfo = await UserCredentialsHelper.WaitForCredentials(CredentialsTokenSource.Token);
                    return loadedInfo;
                }
                finally
                {
                    // The flag is cleared even if the wait throws, so a later SafeLogin does not
                    // just relaunch the browser again.
                    isInBrowserLogin = false;
                }
            }
            else
            {
                return null;
            }
        }

        if (!string.IsNullOrEmpty(creds.AccessToken))
        {
            // Only saved tokens that fail the lifetime check are refreshed; any refresh error
            // gives null, which makes SafeLogin log out and delete the file.
            if (!Auth.Auth.CheckJwtLifetime(creds.AccessToken, 60))
            {
                this.logger.LogDebug("Access token expired, refreshing.");
                try
                {
                    await Auth.Auth.RefreshTokensAsync(creds, CredentialsTokenSource.Token, true);
                }
                catch (Amazon.CognitoIdentityProvider.Model.NotAuthorizedException)
                {
                    this.logger.LogWarning("Refresh token is expired! Sign out would happen.");
                    return null;
                }
                catch (Exception ex)
                {
                    this.logger.LogError(
                        ex,
                        "There was an error refreshing the tokens.");

                    return null;
                }
            }
        }
        else
        {
            // Without an access token only the ids are set here; Login then sets them again and
            // requests the token.
            ApplyIdsForEnvironment(creds);
        }

        return creds;
    }

    private void ApplyIdsForEnvironment(UserCredentials creds)
    {
        // An EnvMode outside these three cases leaves PoolId and ClientId unchanged.
        switch (this.coreOptionsMonitor.CurrentValue.EnvMode)
        {
            case EnvMode.Dev:
                creds.PoolId = "<DEV_USER_POOL_ID>";
                creds.ClientId = "<DEV_CLIENT_ID>";
                break;
            case EnvMode.Staging:
                creds.PoolId = "<DEV_USER_POOL_ID>";
                creds.ClientId = "<DEV_CLIENT_ID>";
                break;
            case EnvMode.Prod:
                creds.PoolId = "<PROD_USER_POOL_ID>";
                creds.ClientId = "<PROD_CLIENT_ID>";
                break;
        }
    }
}
