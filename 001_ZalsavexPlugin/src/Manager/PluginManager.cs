using System;
using System.IO;
using System.Text.Json;
using System.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Zalsavex.Plugin.Auth;
using Zalsavex.Plugin.Manager.Telemetry;

namespace Zalsavex.Plugin.Manager;
internal sealed class PluginManager : IDisposable
{
    private const string ProtocolName = "zalsavex";
    private const string ProtocolURLPrefix = "zalsavex://";
    private const string AuthInfoQueryParamKey = "authInfo";
    private const string RegisterArgument = "--register";

    private readonly string appVersion;
    private readonly SimpleTelemetry telemetry;
    private readonly ILogger logger;

    public PluginManager()
    {
        appVersion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";
        telemetry = new SimpleTelemetry(TelemetryConstants.ServiceName, appVersion, LogLevel.Information);
        logger = telemetry.GetLogger(typeof(PluginManager));
    }

    public void Dispose()
    {
        telemetry?.Dispose();
    }

    static int Main(string[] args)
    {
        using var pluginManager = new PluginManager();
        args ??= Array.Empty<string>();

        if (args.Length > 0 && args[0].Equals(RegisterArgument, StringComparison.OrdinalIgnoreCase))
        {
            return TryRegisterProtocolHandler() ? 0 : 1;
        }

        return pluginManager.Run(args);
    }

    public int Run(string[] args)
    {
        logger.LogInformation("Zalsavex Plugin Manager v{Version} started.", appVersion);

        if (args.Length > 0 && args[0].StartsWith(ProtocolURLPrefix, StringComparison.OrdinalIgnoreCase))
        {
            logger.LogInformation("Browser auth redirect received.");
            if (HandleBrowserURLCreds(args[0]))
            {
                logger.LogInformation("Zalsavex Plugin Manager finished successfully.");
                return 0;
            }

            logger.LogError("Zalsavex Plugin Manager finished with failure.");
            WaitForUserAfterFailure("Zalsavex login failed. Credentials could not be saved.");
            return 1;
        }

        logger.LogError("Zalsavex Plugin Manager finished with failure: invalid launch arguments.");
        WaitForUserAfterFailure("Zalsavex Plugin Manager failed to start.");
        return 1;
    }

    private static void WaitForUserAfterFailure(string message)
    {
        Console.Error.WriteLine(message);
        Console.Error.WriteLine("Press any key to close.");
        Console.ReadKey();
    }

    static bool TryRegisterProtocolHandler()
    {
        try
        {
#if NET
            var executablePath = Environment.ProcessPath;
#else
            var executablePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
#endif
            if (string.IsNullOrEmpty(executablePath) || !File.Exists(executablePath))
            {
                Console.Error.WriteLine("Cannot find the ZalsavexPluginManager executable path.");
                return false;
            }

            var commandValue = $"\"{executablePath}\" \"%1\"";
            var commandKeyPath = $@"Software\Classes\{ProtocolName}\shell\open\command";
            using (var existingCommand = Registry.CurrentUser.OpenSubKey(commandKeyPath))
            {
                var existingValue = existingCommand?.GetValue(string.Empty) as string;
                if (!string.IsNullOrEmpty(existingValue)
                    && string.Equals(existingValue, commandValue, StringComparison.OrdinalIgnoreCase))
                {
                    // Already registered for this executable path.
                    return true;
                }
            }

            using var baseKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolName}");
            baseKey.SetValue(string.Empty, $"URL:{ProtocolName}");
            baseKey.SetValue("URL Protocol", string.Empty);

            using (var defaultIcon = baseKey.CreateSubKey("DefaultIcon"))
            {
                defaultIcon.SetValue(string.Empty, $"{executablePath},1");
            }

            using var commandKey = baseKey.CreateSubKey($@"shell\open\command");
            commandKey.SetValue(string.Empty, commandValue);
            return true;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"Failed to register protocol handler {ProtocolName}: {exception.Message}");
            return false;
        }
    }

    private bool HandleBrowserURLCreds(string url)
    {
        // Parse creds from the URL and save them
        var uri = new Uri(url);
        var queryParams = HttpUtility.ParseQueryString(uri.Query);
        var userCredentialsJson = queryParams[AuthInfoQueryParamKey];

        if (string.IsNullOrEmpty(userCredentialsJson))
        {
            logger.LogError("Browser auth redirect failed: missing {AuthInfoQueryParamKey}.", AuthInfoQueryParamKey);
            return false;
        }

        var hasCreds = TryDeserializeCredentials(userCredentialsJson, out var creds);
        if (!hasCreds)
        {
            var refreshToken = userCredentialsJson;
            creds = new UserCredentials
            {
                RefreshToken = refreshToken,
                ClientId = string.Empty,
                PoolId = string.Empty,
                UserDisplayName = string.Empty,
                Email = string.Empty
            };
        }

        if (creds == null)
        {
            logger.LogCritical("Browser auth redirect failed: credentials could not be parsed.");
            return false;
        }

        UserCredentialsHelper.SaveAndEncrypt(creds);
        return true;
    }

    private bool TryDeserializeCredentials(string authInfoJson, out UserCredentials? creds)
    {
        creds = null;
        try
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            var modelContext = new UserCredentialsContext(options);
            creds = JsonSerializer.Deserialize(authInfoJson, modelContext.UserCredentials);
            return true;
        }
        catch (JsonException)
        {
            // expected when authInfo holds a plain refresh token
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Browser auth redirect failed: credentials deserialization error.");
            return false;
        }
    }
}
